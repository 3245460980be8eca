namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Requête de sortie d'une immobilisation (BKL501).</summary>
public sealed record DisposeFixedAssetRequest(DateOnly DisposalDate);
