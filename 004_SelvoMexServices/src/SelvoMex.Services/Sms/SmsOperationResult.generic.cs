namespace SelvoMex.Services.Sms;

/// <summary>
/// Resultat d'une operation SMS portant une valeur en cas de succes.
/// </summary>
public sealed record SmsOperationResult<TValue>(
    SmsOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? ErrorArgument = null)
    : SmsOperationResult(Status, ErrorCode, ErrorArgument);
