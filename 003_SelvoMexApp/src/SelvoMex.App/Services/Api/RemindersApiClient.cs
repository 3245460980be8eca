/*
 * Builds reminder and notification routes and sends them through the shared ApiClient. The
 * reminder list assembles an optional query string in a StringBuilder, with Append threading a ref
 * separator so the first parameter written gets '?' and later ones '&'; null filters are left out.
 * Single-item routes add an invariant-culture id, and actions such as done, read, snooze and
 * dismiss are POSTs to a segment after that id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

public sealed class RemindersApiClient : IRemindersApiClient
{
    private const string RemindersRoute = "/api/reminders";
    private const string NotificationsRoute = "/api/notifications";
    /// <summary>
    /// Dates are sent as four-digit year, month and day, independent of the current culture.
    /// </summary>
    private const string RouteDateFormat = "yyyy-MM-dd";

    private readonly ApiClient _api;

    public RemindersApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<IReadOnlyList<ReminderRowDto>> GetRemindersAsync(
        ReminderCategory? category = null,
        string? search = null,
        DateOnly? dueDate = null,
        bool includeDone = false,
        CancellationToken cancellationToken = default)
    {
        var route = new StringBuilder(RemindersRoute);
        // Starts as '?' and is switched to '&' by Append after the first parameter it actually
        // writes.
        var separator = '?';

        // The enum is sent as its integer value, not its name.
        Append(route, ref separator, "category",
            category is null ? null : ((int)category.Value).ToString(CultureInfo.InvariantCulture));
        // Search text is trimmed before sending, and blank text is dropped.
        Append(route, ref separator, "search", string.IsNullOrWhiteSpace(search) ? null : search.Trim());
        Append(route, ref separator, "dueDate", dueDate?.ToString(RouteDateFormat, CultureInfo.InvariantCulture));
        // Only true is sent; false leaves the parameter out. Example: no category, search " flu ",
        // no date and includeDone true give /api/reminders?search=flu&includeDone=true.
        Append(route, ref separator, "includeDone", includeDone ? "true" : null);

        // Requested directly as IReadOnlyList, so no await is needed, unlike the clients that
        // fetch List<T>.
        return _api.GetAsync<IReadOnlyList<ReminderRowDto>>(route.ToString(), cancellationToken);
    }

    public Task<ReminderRowDto> CreateReminderAsync(
        SaveReminderRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<SaveReminderRequest, ReminderRowDto>(
            RemindersRoute, request, cancellationToken);
    }

    public Task<ReminderRowDto> UpdateReminderAsync(
        int reminderId,
        SaveReminderRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PutAsync<SaveReminderRequest, ReminderRowDto>(
            ReminderRoute(reminderId), request, cancellationToken);
    }

    public Task<ReminderRowDto> SetDoneAsync(int reminderId, bool isDone, CancellationToken cancellationToken = default)
    {
        // The done flag travels wrapped in a request body, and the updated row comes back.
        return _api.PostAsync<SetReminderDoneRequest, ReminderRowDto>(
            ReminderRoute(reminderId) + "/done",
            new SetReminderDoneRequest(isDone),
            cancellationToken);
    }

    public Task DeleteReminderAsync(int reminderId, CancellationToken cancellationToken = default)
    {
        return _api.DeleteAsync(ReminderRoute(reminderId), cancellationToken);
    }

    public Task<NotificationListDto> GetNotificationsAsync(
        bool unreadOnly = false,
        CancellationToken cancellationToken = default)
    {
        // Only unread=true is ever sent; false requests the bare route.
        var route = unreadOnly ? NotificationsRoute + "?unread=true" : NotificationsRoute;
        return _api.GetAsync<NotificationListDto>(route, cancellationToken);
    }

    public Task MarkReadAsync(int notificationId, CancellationToken cancellationToken = default)
    {
        // Body-less POST overload; the route alone identifies the notification and the action.
        return _api.PostAsync(
            NotificationRoute(notificationId) + "/read", cancellationToken);
    }

    public Task SnoozeAsync(int notificationId, SnoozeDuration duration, CancellationToken cancellationToken = default)
    {
        // The snooze length travels in the request body, not the route.
        return _api.PostAsync(
            NotificationRoute(notificationId) + "/snooze",
            new SnoozeNotificationRequest(duration),
            cancellationToken);
    }

    public Task DismissAsync(int notificationId, CancellationToken cancellationToken = default)
    {
        return _api.PostAsync(
            NotificationRoute(notificationId) + "/dismiss", cancellationToken);
    }

    public Task MarkAllReadAsync(CancellationToken cancellationToken = default)
    {
        return _api.PostAsync(NotificationsRoute + "/read-all", cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        return _api.PostAsync(NotificationsRoute + "/clear", cancellationToken);
    }

    private static string ReminderRoute(int reminderId) =>
        RemindersRoute + "/" + reminderId.ToString(CultureInfo.InvariantCulture);

    private static string NotificationRoute(int notificationId) =>
        NotificationsRoute + "/" + notificationId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value writes nothing and leaves separator unchanged, so a skipped first filter does
    /// not leave a stray '?'.
    /// </summary>
    private static void Append(StringBuilder route, ref char separator, string name, string? value)
    {
        if (value is null)
            return;

        // Only the value is escaped; the name comes from fixed literals in GetRemindersAsync.
        route.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
        separator = '&';
    }
}
