namespace SelvoMex.Services.Sms;

/// <summary>
/// Resultat d'une operation SMS : son statut et, en cas de refus, le code d'erreur et son argument.
/// </summary>
public record SmsOperationResult(
    SmsOperationStatus Status,
    string? ErrorCode = null,
    string? ErrorArgument = null);
