using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>Client des endpoints `/reminders` et `/notifications`.</summary>
public interface IRemindersApiClient
{
    /// <summary>Liste des rappels (catégorie, recherche, date limite, inclure les faits).</summary>
    Task<IReadOnlyList<ReminderRowDto>> GetRemindersAsync(ReminderCategory? category = null, string? search = null, DateOnly? dueDate = null, bool includeDone = false, CancellationToken cancellationToken = default);

    /// <summary>Crée un rappel personnel.</summary>
    Task<ReminderRowDto> CreateReminderAsync(SaveReminderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un rappel.</summary>
    Task<ReminderRowDto> UpdateReminderAsync(int reminderId, SaveReminderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Bascule l'état fait/à faire.</summary>
    Task<ReminderRowDto> SetDoneAsync(int reminderId, bool isDone, CancellationToken cancellationToken = default);

    /// <summary>Supprime un rappel.</summary>
    Task DeleteReminderAsync(int reminderId, CancellationToken cancellationToken = default);

    /// <summary>Notifications applicatives (non-lues seules optionnellement).</summary>
    Task<NotificationListDto> GetNotificationsAsync(bool unreadOnly = false, CancellationToken cancellationToken = default);

    /// <summary>Marque une notification comme lue.</summary>
    Task MarkReadAsync(int notificationId, CancellationToken cancellationToken = default);

    /// <summary>Reporte une notification.</summary>
    Task SnoozeAsync(int notificationId, SnoozeDuration duration, CancellationToken cancellationToken = default);

    /// <summary>Écarte une notification.</summary>
    Task DismissAsync(int notificationId, CancellationToken cancellationToken = default);

    /// <summary>Marque toutes comme lues.</summary>
    Task MarkAllReadAsync(CancellationToken cancellationToken = default);

    /// <summary>Efface le journal (historique).</summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
