/*
 * Wraps the SMS endpoints of the server API: the message journal, queuing single messages and debt
 * reminders, retrying a message, the message templates and the gateway status. Each method builds
 * a relative route and hands it, with any body, to the shared ApiClient, returning its task
 * directly. The journal call is the only one with optional filters; it appends just the filters
 * that are given, through a local helper that shares the route builder and separator with the
 * enclosing method.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>Call de l'API SMS (ADR-0024) : journal et envoi, modèles, état de la passerelle.</summary>
public sealed class SmsApiClient : ISmsApiClient
{
    /// <summary>
    /// Base for the journal, for queuing and for per-message retry routes such as
    /// "/api/sms/7/retry".
    /// </summary>
    private const string SmsRoute = "/api/sms";
    /// <summary>
    /// Templates live under their own root, not under SmsRoute.
    /// </summary>
    private const string TemplatesRoute = "/api/sms-templates";

    /// <summary>Format des bornes de date du journal (ISO invariant).</summary>
    private const string RouteDateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Every request goes through this one instance.
    /// </summary>
    private readonly ApiClient _api;

    /// <summary>Crée le client.</summary>
    public SmsApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public Task<SmsJournalDto> GetJournalAsync(
        SmsStatus? status = null,
        string? search = null,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken cancellationToken = default)
    {
        // The query string is built only from non-null values, in a fixed order: status, search,
        // fromDate, toDate.
        var route = new StringBuilder(SmsRoute);
        // The local Append captures this variable and flips it to '&' after the first parameter it
        // writes.
        var separator = '?';

        // The status is sent as its numeric value, not its name.
        Append("status", status is { } value ? ((int)value).ToString(CultureInfo.InvariantCulture) : null);
        // A blank search is turned into null so that no empty parameter is sent.
        Append("search", string.IsNullOrWhiteSpace(search) ? null : search.Trim());
        // Dates use the invariant yyyy-MM-dd form, so the output does not depend on the machine's
        // culture.
        Append("fromDate", fromDate?.ToString(RouteDateFormat, CultureInfo.InvariantCulture));
        Append("toDate", toDate?.ToString(RouteDateFormat, CultureInfo.InvariantCulture));

        // All the Append calls above run before this line, so the route is complete when the
        // request starts.
        return _api.GetAsync<SmsJournalDto>(route.ToString(), cancellationToken);

        // Shared by all four filters; a null value is skipped, and any other value is
        // percent-escaped before it is written.
        void Append(string name, string? value)
        {
            if (value is null)
            {
                return;
            }

            // For example, status 2 plus search " ab " yields "/api/sms?status=2&search=ab".
            route.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
            separator = '&';
        }
    }

    /// <inheritdoc />
    public Task<SmsMessageRowDto> QueueAsync(QueueSmsRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<QueueSmsRequest, SmsMessageRowDto>(SmsRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<SmsDebtReminderOutcomeDto>> QueueDebtRemindersAsync(
        IReadOnlyList<int> patientIds,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<QueueDebtRemindersBody, IReadOnlyList<SmsDebtReminderOutcomeDto>>(
            "/api/sms/debt-reminders",
            new QueueDebtRemindersBody(patientIds),
            cancellationToken);

    /// <summary>Corps de la file des relances d'impayés. Le serveur borne la taille de la liste.</summary>
    private sealed record QueueDebtRemindersBody(IReadOnlyList<int> PatientIds);

    /// <inheritdoc />
    public Task<SmsMessageRowDto> RetryAsync(int messageId, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SmsMessageRowDto>(
            SmsRoute + '/' + messageId.ToString(CultureInfo.InvariantCulture) + "/retry",
            cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<SmsTemplateDto>> GetTemplatesAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<SmsTemplateDto>>(TemplatesRoute, cancellationToken);

    /// <inheritdoc />
    public Task<SmsTemplateDto> SaveTemplateAsync(
        SaveSmsTemplateRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveSmsTemplateRequest, SmsTemplateDto>(TemplatesRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<SmsProviderStatusDto> GetProviderStatusAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<SmsProviderStatusDto>("/api/sms/balance", cancellationToken);
}
