/*
 * Declares the billing contract for listing a patient's billable acts, generating a quote from a
 * treatment plan and creating an invoice, each returning a BillingOperationResult, together with
 * its error codes and status enum.
 */
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.Services.Billing;

public interface IBillingService
{
    Task<BillingOperationResult<IReadOnlyList<BillableActRowDto>>> GetBillableActsAsync(
        int patientId,
        CancellationToken cancellationToken = default);

    Task<BillingOperationResult<QuoteDocumentDto>> GenerateQuoteAsync(
        int treatmentPlanId,
        BillingActionContext context,
        CancellationToken cancellationToken = default);

    Task<BillingOperationResult<InvoiceDocumentDto>> CreateInvoiceAsync(
        CreateInvoiceRequest request,
        BillingActionContext context,
        CancellationToken cancellationToken = default);
}

public static class BillingErrorCodes
{
    public const string EmptyTreatmentPlan = "ERR-M05-07";
    public const string ActAlreadyInvoiced = "ERR-M05-08";
    public const string NothingToInvoice = "ERR-M05-09";
}

public enum BillingOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    /// <summary>
    /// Conflict is 4 here but 5 in AppointmentOperationStatus, so values from the two enums must
    /// not be compared or cast across.
    /// </summary>
    Conflict = 4,

    /// <summary>Autre nom de <see cref="Invalid"/>.</summary>
    Validation = Invalid
}
