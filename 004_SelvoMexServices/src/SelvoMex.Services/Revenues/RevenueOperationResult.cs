namespace SelvoMex.Services.Revenues;

/// <summary>
/// Résultat d'une opération : un statut et, en cas de rejet, un code d'erreur. Les rejets
/// métier ne sont pas des exceptions.
/// </summary>
public record RevenueOperationResult(RevenueOperationStatus Status, string? ErrorCode = null);
