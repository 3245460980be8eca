namespace SelvoMex.Services.Settings;

/// <summary>
/// Résultat d'une opération sur les réglages ; <see cref="SettingKey"/> nomme le champ refusé.
/// </summary>
public record SettingOperationResult(
    SettingOperationStatus Status,
    string? ErrorCode = null,
    string? SettingKey = null);
