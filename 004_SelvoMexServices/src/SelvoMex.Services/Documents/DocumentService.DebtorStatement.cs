/*
 * Builds the data for a debtor statement: a patient's outstanding acts, total due, last payment
 * and installments, packed into a document payload. CreateStatementAsync checks the patient and a
 * positive receivable balance first, then loads the patient's performed acts. Paid and written-off
 * amounts are summed and passed to ReceivableMath.ImputeFifo, and only acts it reports as
 * unsettled go on the statement. Bilingual labels are joined back to those acts by act id.
 */
using System.Linq.Expressions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

/// <summary>
/// Assemblage of documents: every verb reads business data and returns a typed DTO the renderer lays out.
/// Reads are <c>AsNoTracking</c>. The debtor statement reads the receivable balance and the FIFO-imputed
/// aging of the patient's acts; amounts arrive already converted to cents at the boundary.
/// </summary>
public sealed partial class DocumentService : IDocumentService
{
    public async Task<DocumentOperationResult<DocumentPayloadDto>> CreateStatementAsync(int patientId,
        Language language, string? number, bool isDuplicate, int? documentId,
        CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // Soft-deleted patients count as absent and yield NotFound.
        Patient? patient = await this._db.Patients.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == patientId && !p.IsDeleted, cancellationToken);
        if (patient is null)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);

        Receivable? receivable = await this._db.Receivables.AsNoTracking()
            .FirstOrDefaultAsync(r => r.PatientId == patientId, cancellationToken);
        // A missing receivable and a zero or negative balance both return Invalid with the same
        // code, so callers cannot tell them apart.
        if (receivable is null)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");

        long outstanding = ReceivableLedger.ToCts(receivable.OutstandingBalance);
        if (outstanding <= 0)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");

        // Acts are matched through their consultation's patient, with no filter on date or status.
        var acts = await this._db.PerformedActs.AsNoTracking()
            .Where(a => a.Consultation.PatientId == patientId)
            .Select(a => new { a.Id, a.Consultation.Date, a.Fee, FrLabel = a.DentalAct.LabelFr, ArLabel = a.DentalAct.LabelAr })
            .ToListAsync(cancellationToken);

        // Written-off amounts count as settled alongside payments; e.g. 12000 cts paid plus 3000
        // cts written off gives 15000 cts to impute.
        long settled = await ReceivableLedger.SumPaidCtsAsync(this._db, patientId, cancellationToken)
            + ReceivableLedger.ToCts(receivable.WrittenOffAmount);
        IReadOnlyList<ReceivableMath.ActCoverage> coverage = ReceivableMath.ImputeFifo(
            acts.Select(a => new ReceivableMath.BillableAct(a.Id, a.Date, ReceivableLedger.ToCts(a.Fee), null)),
            settled);
        IReadOnlyDictionary<int, LocalizedLabel>? labels = acts.ToDictionary(
            a => a.Id, a => new LocalizedLabel(a.FrLabel, a.ArLabel));

        // Each coverage entry's RemainingCts becomes the amount shown, and an act without a label
        // gets a null label.
        IReadOnlyList<DebtorStatementActDto> outstandingActs = [.. coverage
            .Where(c => !c.IsSettled)
            .Select(c => new DebtorStatementActDto(
                c.Act.Date,
                labels is not null && labels.TryGetValue(c.Act.ActId, out LocalizedLabel? label) ? label : null,
                c.RemainingCts))];

        // Entries that reverse another payment are excluded, and the date is null when no other
        // payment exists.
        DateTime? lastPaymentAt = await this._db.Payments.AsNoTracking()
            .Where(p => p.PatientId == patientId && p.ReversalOfPaymentId == null)
            .OrderByDescending(p => p.PaidAt)
            .Select(p => (DateTime?)p.PaidAt)
            .FirstOrDefaultAsync(cancellationToken);

        // TotalDueCts comes from the receivable balance, not from summing the listed acts.
        var document = new DebtorStatementDocumentDto(
            PatientId: patient.Id,
            Patient: this.BuildPatient(patient),
            UnsettledActs: outstandingActs,
            TotalDueCts: outstanding,
            LastPaymentAt: lastPaymentAt,
            Installments: await this.LoadStatementInstallmentsAsync(receivable.Id, cancellationToken),
            IssuedOn: this._clock.Today);

        return Ok(new DocumentPayloadDto(
            DocumentType.DebtorStatement, language, number, isDuplicate, documentId, cabinet, DebtorStatement: document));
    }
}
