/*
 * Builds a patient's odontogram: it confirms the patient exists, then reads all tooth records and
 * all tooth-targeted acts in chronological order and reduces each set to the latest entry per FDI
 * number by overwriting dictionary keys. It then emits exactly one entry per tooth in
 * FdiToothNumber.All. It also lists active practitioners and gives one tooth's history newest
 * first, all through the shared _db context.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService : IPatientService
{
    public async Task<OdontogramDto?> GetOdontogramAsync(int patientId, CancellationToken cancellationToken)
    {
        var exists = await _db.Patients
            .AnyAsync(p => p.Id == patientId, cancellationToken);
        // Null marks an unknown patient, so callers can tell it apart from a known patient with no
        // records, who still gets a full chart of Healthy teeth.
        if (!exists)
            return null;

        // Latest tooth_record per dent : le tri chronologique laisse le
        // record le plus récent en dernier, il écrase donc les précédents.
        var toothRecords = await _db.ToothRecords
            .AsNoTracking()
            .Where(t => t.PatientId == patientId)
            .OrderBy(t => t.RecordedAt)
            .ThenBy(t => t.Id)
            .Select(t => new ToothStateRow(t.FdiNumber, t.State, t.RecordedAt))
            .ToListAsync(cancellationToken);

        var currentByFdi = new Dictionary<int, ToothStateRow>();
        foreach (var r in toothRecords)
            currentByFdi[r.FdiNumber] = r;

        var labels = await LoadLastActLabelsAsync(patientId, cancellationToken);

        var teeth = new List<ToothStateDto>(FdiToothNumber.All.Count);
        foreach (var fdi in FdiToothNumber.All)
        {
            // A tooth with no record gets Healthy and a null RecordedAt; a record whose FDI number
            // is not in FdiToothNumber.All is dropped here.
            var current = currentByFdi.GetValueOrDefault(fdi);
            teeth.Add(new ToothStateDto(
                FdiNumber: fdi,
                State: current?.State ?? ToothState.Healthy,
                RecordedAt: current?.RecordedAt,
                LastActLabel: labels.GetValueOrDefault(fdi)));
        }

        return new OdontogramDto(patientId, teeth);
    }

    public async Task<IReadOnlyList<PractitionerDto>> GetPractitionersAsync(
        CancellationToken cancellationToken) =>
        await _db.Practitioners
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.FullName)
            .Select(p => new PractitionerDto(
                p.Id, p.FullName, p.Specialty, p.ColorHex))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Unlike the chart, this is newest first, and it does not check the patient, so an unknown
    /// patient yields an empty list; the practitioner name is null when the record has no
    /// consultation.
    /// </summary>
    public async Task<IReadOnlyList<ToothRecordDto>> GetToothHistoryAsync(
        int patientId, int fdiNumber, CancellationToken cancellationToken) =>
        await _db.ToothRecords
            .AsNoTracking()
            .Where(t => t.PatientId == patientId && t.FdiNumber == fdiNumber)
            .OrderByDescending(t => t.RecordedAt)
            .ThenByDescending(t => t.Id)
            .Select(t => new ToothRecordDto(
                t.Id, t.FdiNumber, t.State, t.RecordedAt,
                t.Consultation != null
                    ? t.Consultation.Practitioner.FullName
                    : null,
                t.ConsultationId))
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Pour chaque dent du patient, récupère l'étiquette FR de l'acte le plus
    /// récent enregistré à cette dent. Les actes non ciblés (acte au fauteuil
    /// sans dent associée) sont écartés pour ce bloc — l'odontogramme ne les
    /// représente pas.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadLastActLabelsAsync(
        int patientId, CancellationToken cancellationToken)
    {
        var acts = await _db.PerformedActs
            .AsNoTracking()
            .Where(a => a.Consultation.PatientId == patientId && a.ToothNumber != null)
            .OrderBy(a => a.Consultation.Date)
            .ThenBy(a => a.Id)
            .Select(a => new ToothActRow(a.ToothNumber!.Value, a.DentalAct.LabelFr))
            .ToListAsync(cancellationToken);

        var labelsByFdi = new Dictionary<int, string>();
        foreach (var a in acts)
            labelsByFdi[a.FdiNumber] = a.DentalActLabelFr;

        return labelsByFdi;
    }
}
