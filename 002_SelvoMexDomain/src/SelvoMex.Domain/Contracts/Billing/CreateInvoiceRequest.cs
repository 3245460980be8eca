namespace SelvoMex.Domain.Contracts.Billing;

/// <summary>
/// Request to create a draft <c>Invoice</c> from a selection of billable acts.
/// </summary>
public sealed record CreateInvoiceRequest(
    int                       PatientId,
    IReadOnlyList<int>        PerformedActIds,
    string?                   Notes = null);
