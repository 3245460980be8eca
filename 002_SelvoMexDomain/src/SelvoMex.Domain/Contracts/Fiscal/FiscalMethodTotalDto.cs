using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Aggregated totals for a single payment method within a period.
/// Used in the monthly journal footer and the annual status resume.
/// </summary>
/// <param name="Method">Payment method (Espèces / CMI / Virement).</param>
/// <param name="AmountCts">Total amount in centimes MAD.</param>
/// <param name="LineCount">Number of lines aggregated.</param>
public sealed record FiscalMethodTotalDto(
    PaymentMethod Method,
    long AmountCts,
    int LineCount);
