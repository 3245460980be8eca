namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Immobilisation telle que renvoyée par l'API (BKL501). <paramref name="HasDotations"/> indique s'il existe des
/// amortissements.
/// </summary>
public sealed record FixedAssetDto(
    int Id,
    string Label,
    DateOnly AcquisitionDate,
    long AcquisitionValueCts,
    int DurationYears,
    long AnnualDotationCts,
    long NetBookValueCts,
    DateOnly? DisposalDate,
    bool HasDotations,
    string? Notes);
