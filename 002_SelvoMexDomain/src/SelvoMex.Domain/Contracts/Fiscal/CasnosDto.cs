namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// DTO da contribuição CASNOS de um ano fiscal (v1.2.0, Fase 3.2).
/// </summary>
public sealed record CasnosDto(
    int Id,
    int Year,
    long DeclaredIncomeCts,
    long RetainedBaseCts,
    double RatePercent,
    long AmountDueCts,
    long AmountPaidCts,
    DateOnly? PaymentDate,
    string? Reference,
    bool IsGenerated,
    bool IsPrefilled);
