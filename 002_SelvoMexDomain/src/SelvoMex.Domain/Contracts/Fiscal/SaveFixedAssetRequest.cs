namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Requête de création / modification d'une immobilisation (BKL501).</summary>
public sealed record SaveFixedAssetRequest(
    string Label,
    DateOnly? AcquisitionDate,
    long AcquisitionValueCts,
    int DurationYears,
    string? Notes);
