using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.Domain.Contracts.Billing;

/// <summary>
/// One billable act for invoice composition. The caller picks rows from this
/// list and sends selected <c>PerformedActId</c>s into
/// <c>BillingServices.CreateAsync</c>.
/// </summary>
public sealed record BillableActRowDto(
    int                  PerformedActId,
    DateOnly             Date,
    LocalizedLabel       Label,
    int?                 ToothNumber,
    long                 FeeCts);
