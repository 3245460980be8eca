namespace SelvoMex.Domain.Contracts.Sms;

/// <summary>
/// Issue d'une relance d'impayé dans un envoi groupé (<c>POST /api/sms/debt-reminders</c>) : le
/// message mis en file, ou le code d'erreur qui l'a refusé.
/// </summary>
public sealed record SmsDebtReminderOutcomeDto(
    bool IsQueued,
    SmsMessageRowDto? Message,
    string? ErrorCode,
    string? ErrorArgument);
