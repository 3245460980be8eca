namespace SelvoMex.Domain.Contracts.Settings;

/// <summary>
/// Configuration for the reminders module: the default lead-days offset.
/// </summary>
public sealed record ReminderSettingsDto(int DefaultLeadDays);

/// <summary>
/// This record does not check the range of DefaultLeadDays.
/// </summary>
public sealed record SaveReminderSettingsRequest(int DefaultLeadDays);
