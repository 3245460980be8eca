/*
 * Declares the SMS contract: reading the message journal, queueing single messages, appointment
 * reminders and debt reminders, retrying a message, managing templates and reading provider
 * status. Every call except the appointment reminder takes an SmsActionContext; that reminder
 * takes only appointment and patient ids. Changes answer with an SmsOperationResult whose status
 * is an SmsOperationStatus.
 */
using SelvoMex.Domain.Contracts.Sms;

namespace SelvoMex.Services.Sms;

public interface ISmsService
{
    Task<SmsJournalDto> GetJournalAsync(
        SmsJournalFilterDto filter,
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    Task<SmsOperationResult<SmsMessageRowDto>> QueueAsync(
        QueueSmsRequest request,
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>Met en file le rappel J-1 d'un rendez-vous, lie au rendez-vous, a sa date et son heure.</summary>
    Task<SmsOperationResult<SmsMessageRowDto>> QueueAppointmentReminderAsync(
        int appointmentId,
        int patientId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a list of results instead of one combined result, so outcomes for the given patients
    /// are reported individually rather than as one overall status.
    /// </summary>
    Task<IReadOnlyList<SmsOperationResult<SmsMessageRowDto>>> QueueDebtRemindersAsync(
        IReadOnlyList<int> patientIds,
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    Task<SmsOperationResult<SmsMessageRowDto>> RetryAsync(
        int messageId,
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SmsTemplateDto>> GetTemplatesAsync(
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    Task<SmsOperationResult<SmsTemplateDto>> SaveTemplateAsync(
        SaveSmsTemplateRequest request,
        SmsActionContext context,
        CancellationToken cancellationToken = default);

    Task<SmsProviderStatusDto> GetProviderStatusAsync(
        SmsActionContext context,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Unlike the user and setting statuses, this one adds Conflict and has no ValidationError alias.
/// Values start at 1, so a zero default is no member.
/// </summary>
public enum SmsOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
}

public static class SmsErrorCodes
{
    public const string PhoneInvalid = "ERR-M13-01";
    public const string PatientWithoutPhone = "ERR-M13-02";
    public const string BodyTooLong = "ERR-M13-03";
    public const string TemplateVariableUnknown = "ERR-M13-04";
    public const string BodyRequired = "ERR-M13-05";
    public const string ProviderUnreachable = "ERR-M13-06";
}
