/*
 * Wraps the settings endpoints of the server API: cabinet identity and logo, numbering sequences,
 * reminder settings, the current user's preferences, the dental act catalogue and medication
 * import. Each public method builds a relative route from the constants below. It passes that
 * route, with any request body or file bytes, to the single shared ApiClient and returns the task
 * as is, without awaiting it or reshaping the result. Only the act listing and the per-act routes
 * are assembled at run time; every other call uses a fixed route. The class adds no error handling
 * of its own.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>Call de l'API des réglages (identité du cabinet, séquences de numérotation), ADR-0016.</summary>
public sealed class SettingsApiClient : ISettingsApiClient
{
    /// <summary>
    /// Read with GET and replaced with PUT; both calls return the cabinet identity.
    /// </summary>
    private const string CabinetRoute = "/api/settings/cabinet";
    /// <summary>
    /// One route serves three verbs: GET for the raw logo bytes (nullable result), POST for a
    /// multipart upload, and DELETE, which returns the updated cabinet identity rather than a logo
    /// DTO.
    /// </summary>
    private const string CabinetLogoRoute = "/api/settings/cabinet/logo";
    private const string SequencesRoute = "/api/settings/sequences";
    private const string RemindersRoute = "/api/settings/reminders";
    /// <summary>
    /// Unlike the other routes, this one sits under /api/me, not under /api/settings.
    /// </summary>
    private const string PreferencesRoute = "/api/me/preferences";
    /// <summary>
    /// Also the base for per-act routes built by ActRoute.
    /// </summary>
    private const string ActsRoute = "/api/settings/acts";
    private const string MedicationsImportRoute = "/api/settings/medications/import";

    /// <summary>Champ formulaire de l'envoi (ADR-0021).</summary>
    private const string ImportFieldName = "file";

    /// <summary>Élément binaire anonyme (ADR-0021).</summary>
    private const string ImportContentType = "application/octet-stream";
    /// <summary>
    /// Same values as the import constants, but kept separate so the logo upload and the medication
    /// import can change independently.
    /// </summary>
    private const string LogoFieldName = "file";
    private const string LogoContentType = "application/octet-stream";

    /// <summary>
    /// Every request goes through this one instance; the class keeps no other state.
    /// </summary>
    private readonly ApiClient _api;

    /// <summary>Crée le client.</summary>
    public SettingsApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public Task<CabinetIdentityDto> GetCabinetIdentityAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<CabinetIdentityDto>(CabinetRoute, cancellationToken);

    /// <inheritdoc />
    public Task<CabinetIdentityDto> SaveCabinetIdentityAsync(
        SaveCabinetIdentityRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveCabinetIdentityRequest, CabinetIdentityDto>(CabinetRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<byte[]?> GetCabinetLogoAsync(CancellationToken cancellationToken = default) =>
        _api.GetBytesOrNullAsync(CabinetLogoRoute, cancellationToken);

    /// <inheritdoc />
    public Task<CabinetLogoDto> UploadCabinetLogoAsync(
        byte[] content,
        string fileName,
        CancellationToken cancellationToken = default) =>
        _api.PostFileAsync<CabinetLogoDto>(
            CabinetLogoRoute, content, LogoFieldName, fileName, LogoContentType, cancellationToken);

    /// <inheritdoc />
    public Task<CabinetIdentityDto> RemoveCabinetLogoAsync(CancellationToken cancellationToken = default) =>
        _api.DeleteAsync<CabinetIdentityDto>(CabinetLogoRoute, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<SequenceDto>> GetSequencesAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<SequenceDto>>(SequencesRoute, cancellationToken);

    /// <inheritdoc />
    public Task<ReminderSettingsDto> GetReminderSettingsAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<ReminderSettingsDto>(RemindersRoute, cancellationToken);

    /// <inheritdoc />
    public Task<ReminderSettingsDto> SaveReminderSettingsAsync(
        SaveReminderSettingsRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveReminderSettingsRequest, ReminderSettingsDto>(RemindersRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<UserPreferencesDto?> GetPreferencesAsync(CancellationToken cancellationToken = default) =>
        _api.GetOrNullAsync<UserPreferencesDto>(PreferencesRoute, cancellationToken);

    /// <inheritdoc />
    public Task<UserPreferencesDto> SavePreferencesAsync(
        SaveUserPreferencesRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveUserPreferencesRequest, UserPreferencesDto>(PreferencesRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<DentalActListItemDto>> ListActsAsync(
        string? search = null,
        ActCategory? category = null,
        CancellationToken cancellationToken = default)
    {
        // The query string is built only from the filters that are given, so an unfiltered call
        // hits the bare route.
        var route = new StringBuilder(ActsRoute);
        // The first parameter gets '?' and every later one '&'.
        var separator = '?';
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A blank or whitespace-only search is dropped entirely; otherwise it is trimmed and
            // percent-escaped, so " a b " becomes "search=a%20b".
            route.Append(separator).Append("search=").Append(Uri.EscapeDataString(search.Trim()));
            // Switching the separator here is what lets the category, if present, join with '&'.
            separator = '&';
        }

        // Pattern match unwraps the nullable enum; a null category adds nothing.
        if (category is { } filter)
        {
            // The enum is appended through its ToString, so the server receives the member name
            // rather than a number, unlike the SMS and stock clients, which cast to int.
            route.Append(separator).Append("category=").Append(filter);
        }

        // With both filters set the route reads "/api/settings/acts?search=...&category=<member
        // name>".
        return _api.GetAsync<IReadOnlyList<DentalActListItemDto>>(route.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<string> SuggestActCodeAsync(ActCategory category, CancellationToken cancellationToken = default) =>
        _api.GetAsync<string>("/api/settings/acts/next-code?category=" + category, cancellationToken);

    /// <inheritdoc />
    public Task<DentalActListItemDto> CreateActAsync(
        SaveDentalActRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveDentalActRequest, DentalActListItemDto>(ActsRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<DentalActListItemDto> UpdateActAsync(
        int actId,
        SaveDentalActRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveDentalActRequest, DentalActListItemDto>(ActRoute(actId), request, cancellationToken);

    /// <inheritdoc />
    public Task DeleteActAsync(int actId, CancellationToken cancellationToken = default) =>
        _api.DeleteAsync(ActRoute(actId), cancellationToken);

    /// <summary>
    /// Uses the invariant culture so the id always renders as plain ASCII digits; ActRoute(42)
    /// gives "/api/settings/acts/42", shared by update and delete.
    /// </summary>
    private static string ActRoute(int actId) => ActsRoute + '/' + actId.ToString(CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public Task<MedicationImportResultDto> ImportMedicationsAsync(
        byte[] content,
        string fileName,
        CancellationToken cancellationToken = default) =>
        _api.PostFileAsync<MedicationImportResultDto>(
            MedicationsImportRoute, content, ImportFieldName, fileName, ImportContentType, cancellationToken);
}
