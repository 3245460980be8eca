/*
 * Lets a reminder open the record it is linked to. Only the type names in KnownTypes are accepted.
 * A match sends a ReminderNavigationMessage with the type and id, and the shell routes it.
 * ShowReminders sends a different message to open the reminder list itself.
 */
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Navigation;

/// <summary>Publie les navigations (rappel, source lie) ; le shell (<c>MainViewModel</c>) reagit aux messages.</summary>
public sealed partial class ReminderNavigationService(IMessenger messenger, ILogger<ReminderNavigationService> logger)
    : IReminderNavigationService
{
    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "workorder" does not match "WorkOrder".
    /// CanNavigateTo and ShowLinkedEntity check this same set, so they always agree.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "WorkOrder",
        "StockItem",
        "RecurringExpenseTemplate",
        "Appointment"
    };

    /// <inheritdoc />
    public bool CanNavigateTo(string? linkedEntityType) =>
        linkedEntityType is not null && KnownTypes.Contains(linkedEntityType);

    /// <inheritdoc />
    public void ShowLinkedEntity(string? linkedEntityType, int? linkedEntityId)
    {
        // A null or unknown type returns quietly, with no log entry and no message.
        if (linkedEntityType is null || !KnownTypes.Contains(linkedEntityType))
            return;

        // A null id is logged as 0, but the message still carries the original null.
        LogNavigatingToSource(linkedEntityType, linkedEntityId ?? 0);
        messenger.Send(new ReminderNavigationMessage(linkedEntityType, linkedEntityId));
    }

    /// <inheritdoc />
    public void ShowReminders() => messenger.Send(new RemindersNavigationMessage());

    [LoggerMessage(EventId = 5210, Level = LogLevel.Debug,
        Message = "Navigation vers la source {LinkedEntityType} #{LinkedEntityId} depuis un rappel")]
    private partial void LogNavigatingToSource(string linkedEntityType, int linkedEntityId);
}
