namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Demande d'enregistrement du paiement des cotisations CASNOS.
/// </summary>
public sealed record PayCasnosRequest(
    long AmountPaidCts,
    DateOnly? PaymentDate,
    string? Reference);
