/*
 * Builds the payload for a care sheet document for one patient. It loads the patient if not
 * deleted, then gathers that patient's consultations within an optional date range along with
 * their performed acts. It wraps them in a CareSheetDocumentDto inside a DocumentPayloadDto. It
 * returns NotFound when the patient is absent, and Invalid with an error code when no consultation
 * in range has any act.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCareSheetAsync(
        int patientId,
        DocumentParametersDto parameters,
        Language language,
        string? number,
        bool isDuplicate,
        int? documentId,
        CabinetIdentityDto cabinet,
        CancellationToken cancellationToken)
    {
        var patient = await _db.Patients.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == patientId && !p.IsDeleted, cancellationToken);
        if (patient == null) return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound);

        // A null parameters object gives null bounds on both sides, so no date filter is applied.
        var from = parameters?.From;
        var to = parameters?.To;
        var query = _db.Consultations.AsNoTracking().Where(c => c.PatientId == patientId);
        if (from.HasValue)
        {
            var fromDate = from.Value;
            query = query.Where(c => c.Date >= fromDate);
        }
        if (to.HasValue)
        {
            var toDate = to.Value;
            query = query.Where(c => c.Date <= toDate);
        }
        // Sorting by date then Id keeps same-day consultations in a stable order. The act-count
        // filter runs in memory after the query, so consultations without acts are fetched and
        // then dropped.
        var rows = (await query.OrderBy(c => c.Date).ThenBy(c => c.Id)
            .Select(c => new
            {
                c.Date,
                c.Observation,
                Acts = c.PerformedActs.OrderBy(a => a.Id).Select(a => new { a.DentalAct.LabelFr, a.DentalAct.LabelAr, a.ToothNumber }).ToList(),
            })
            .ToListAsync(cancellationToken))
            .Where(c => c.Acts.Count > 0)
            .ToList();
        // For example, two consultations in range that both have no acts leave rows empty and
        // yield Invalid.
        if (rows.Count == 0) return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, ErrorCode: "ERR-M05-02");

        var dto = new CareSheetDocumentDto(
            patient.Id,
            BuildPatient(patient),
            from,
            to,
            rows.Select(c => new CareSheetConsultationDto(c.Date, c.Acts.Select(a => new CareSheetActDto(new LocalizedLabel(a.LabelFr, a.LabelAr), a.ToothNumber, null)).ToList())).ToList(),
            _clock.Today);
        // The care sheet DTO fills its own slot; the other document-specific arguments are passed
        // as null and the final flag as false.
        return Ok(new DocumentPayloadDto(
            DocumentType.CareSheet,
            language,
            number,
            isDuplicate,
            documentId,
            cabinet,
            null,
            null,
            null,
            dto,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false));
    }
}
