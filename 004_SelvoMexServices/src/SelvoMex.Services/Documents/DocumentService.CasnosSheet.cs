/*
 * Builds the printable CASNOS sheet payload for one year. It reads that year's assessment without
 * change tracking and converts its money fields with ToCts. It stamps the model with today's date
 * from the injected clock and wraps it in a DocumentPayloadDto through Ok, or returns NotFound
 * when the year has no assessment.
 */
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Fiscal;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;
using s = SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCasnosSheetAsync(
        int year,
        Language language,
        CancellationToken cancellationToken,
        bool isDuplicate,
        int? documentId,
        CabinetIdentityDto cabinet)
    {
        // Projecting into an anonymous type reads only the eight columns the sheet uses.
        var assessment = await _db.CasnosAssessments.AsNoTracking()
            .Where(c => c.Year == year)
            .Select(c => new
            {
                c.Year, c.DeclaredIncome, c.RetainedBase, c.Rate,
                c.AmountDue, c.AmountPaid, c.PaymentDate, c.Reference
            })
            .FirstOrDefaultAsync(cancellationToken);
        // A missing year stops here, before any model or payload is built.
        if (assessment is null)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound);

        // The four money amounts go through ToCts, but Rate is passed unchanged.
        var model = new s.CasnosSheetDocumentDto(
            assessment.Year,
            assessment.DeclaredIncome.ToCts(),
            assessment.RetainedBase.ToCts(),
            assessment.Rate,
            assessment.AmountDue.ToCts(),
            assessment.AmountPaid.ToCts(),
            assessment.PaymentDate,
            assessment.Reference,
            _clock.Today);

        // The duplicate flag, document id and cabinet identity pass through from the caller
        // unchanged.
        return Ok(new DocumentPayloadDto(
            DocumentType.CasnosSheet, language, null,
            IsDuplicate: isDuplicate, DocumentId: documentId, Cabinet: cabinet,
            CasnosSheet: model));
    }
}
