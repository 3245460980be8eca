using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>
/// Journal d'audit : observer les actions de sécurité passées.
/// Lecture seule ; destiné à l'Administrateur.
///
/// La plage de dates est pré-remplie sur les 7 derniers jours calendaires (local), au lieu d'être
/// ouverte ou vide — un journal non filtré est volumineux. L'utilisateur élargit au besoin.
///
/// Contexte de confidentialité qui influence la conception : la colonne Entité est un simple texte
/// libre — rien n'empêche une action future d'y écrire un nom de patient. C'est pourquoi le détail
/// d'une entrée n'est jamais ouvert par simple sélection mais uniquement sur action explicite.
/// </summary>
public sealed partial class AuditLogViewModel : ViewModelBase
{
    /// <summary>
    /// Pré-remplissage de la plage de dates à l'ouverture : 7 derniers jours calendaires (local).
    /// </summary>
    private const int DefaultWindowDays = 7;

    private const string NoValue = "—";

    private readonly IUsersApiClient _users;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<AuditLogViewModel> _logger;

    public AuditLogViewModel(
        IUsersApiClient users,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        ILogger<AuditLogViewModel> logger)
    {
        // Both are dereferenced later: clock right here, and session in IsAdmin.
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(session);
        _users = users;
        _localization = localization;
        _session = session;
        _logger = logger;

        // Pré-remplissage plage de dates : la fenêtre par défaut n'est pas "tout" mais les
        // 7 derniers jours calendaires. IClock pour qu'un test puisse figer la date d'aujourd'hui.
        // Dates d'affichage en local — pas de conversion avant l'envoi.
        DateOnly today = clock.Today;
        // From is seven days before today at 00:00 and Until is today at 00:00. The time part is
        // dropped again when the search converts both to DateOnly.
        From = today.AddDays(-DefaultWindowDays).ToDateTime(TimeOnly.MinValue);
        Until = today.ToDateTime(TimeOnly.MinValue);
    }

    [ObservableProperty]
    private ObservableCollection<AuditRow> entries = new();

    [ObservableProperty]
    private ObservableCollection<string> availableActions = new();

    [ObservableProperty]
    private ObservableCollection<string> availableEntityTypes = new();

    [ObservableProperty]
    private ObservableCollection<AuditAuthorDto> availableUsers = new();

    public bool HasNoEntries => Entries.Count == 0;

    // Les deux DatePicker sont liés en DateTime? ; convertis en DateOnly? au moment de l'envoi
    // d'une recherche.
    [ObservableProperty]
    private DateTime? from;

    [ObservableProperty]
    private DateTime? until;

    [ObservableProperty]
    private AuditAuthorDto? selectedUser;

    // null sur la ComboBox = "tout".
    [ObservableProperty]
    private string? selectedAction;

    [ObservableProperty]
    private string? selectedEntityType;

    [ObservableProperty]
    private string? entityIdSearch;

    [ObservableProperty]
    private int page = 1;

    [ObservableProperty]
    private int totalCount;

    private static int AuditPageSize => 100;

    /// <summary>
    /// With 100 rows per page and TotalCount 250, page 2 gives 200 &lt; 250, so there is a next
    /// page; page 3 gives 300 &lt; 250, so there is not. With TotalCount 200, page 2 is the last.
    /// </summary>
    public bool HasNextPage => Page * AuditPageSize < TotalCount;
    public bool HasPreviousPage => Page > 1;
    public string PageSummary => _localization.GetFormattedString("Audit_PageSummary", TotalCount, Page);

    [ObservableProperty]
    private AuditEntryDetailDto? selectedDetail;

    public bool IsDetailOpen => SelectedDetail is not null;

    [ObservableProperty]
    private string? errorText;

    /// <summary>
    /// Vrai si l'utilisateur connecté a le rôle Admin.
    /// </summary>
    public bool IsAdmin => _session.CurrentUser?.Role == UserRole.Admin;

    public override async Task OnNavigatedToAsync()
    {
        // Filters load before the first search. Each step catches its own ApiException, so a
        // filter failure does not stop the search.
        await LoadFiltersAsync().ConfigureAwait(true);
        await SearchAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // A new filter changes TotalCount, so the current page could lie past the end. Searching
        // always restarts from page 1.
        Page = 1;
        await SearchAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ResetFiltersAsync()
    {
        SelectedUser = null;
        SelectedAction = null;
        SelectedEntityType = null;
        EntityIdSearch = null;
        Page = 1;
        await SearchAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // This guard keeps Page in range even if the command runs while the button should be
        // disabled.
        if (!HasNextPage)
        {
            return;
        }

        Page++;
        await SearchAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (!HasPreviousPage)
        {
            return;
        }

        Page--;
        await SearchAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task OpenDetailAsync(AuditRow entry)
    {
        // Rows without detail never trigger a call. The null check covers a command invoked with
        // no parameter.
        if (entry is null || !entry.HasDetail)
        {
            return;
        }

        ErrorText = null;
        try
        {
            // The detail is fetched only through this explicit command. If the call fails,
            // SelectedDetail keeps its previous value.
            AuditEntryDetailDto detail = await _users
                .GetAuditEntryAsync(entry.Source.Id).ConfigureAwait(true);
            SelectedDetail = detail;
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
    }

    [RelayCommand]
    private void CloseDetail() => SelectedDetail = null;

    /// <summary>
    /// IsDetailOpen is derived from SelectedDetail, so it is raised whenever SelectedDetail
    /// changes, including when CloseDetail sets it to null.
    /// </summary>
    partial void OnSelectedDetailChanged(AuditEntryDetailDto? value)
        => OnPropertyChanged(nameof(IsDetailOpen));

    private async Task SearchAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // FromDateTime keeps only the calendar date, with no time zone conversion. A cleared
            // picker sends null, which puts no bound on that side.
            DateOnly? fromDate = From is DateTime f ? DateOnly.FromDateTime(f) : null;
            DateOnly? untilDate = Until is DateTime u ? DateOnly.FromDateTime(u) : null;
            var query = new AuditQuery(
                From: fromDate,
                Until: untilDate,
                UserId: SelectedUser?.UserId,
                Action: SelectedAction,
                EntityType: SelectedEntityType,
                EntityId: EntityIdSearch,
                Page: Page,
                PageSize: AuditPageSize);
            AuditPageDto response = await _users.SearchAuditAsync(query).ConfigureAwait(true);

            ObservableCollection<AuditRow> rows = new();
            foreach (AuditEntryDto entry in response.Entries)
            {
                rows.Add(ToRow(entry));
            }

            // Rows are built in a separate collection and assigned in one go, so the list is
            // rebound once. If the call throws, the previous rows stay on screen.
            Entries = rows;
            TotalCount = response.TotalCount;
            // The server's page number replaces the requested one, so HasNextPage and PageSummary
            // follow what was actually returned, not what was asked for.
            Page = response.Page;
            // These properties are computed and have no generated notification, so they must be
            // raised by hand once Entries, TotalCount and Page are all set.
            OnPropertyChanged(nameof(HasNoEntries));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(PageSummary));
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            // IsBusy is cleared even when the exception is not an ApiException and propagates.
            IsBusy = false;
        }
    }

    private AuditRow ToRow(AuditEntryDto entry)
    {
        // OccurredAtUtc arrive en date-heure nue (DateTimeKind.Unspecified) mais sa valeur EST de
        // l'UTC : on l'asserte comme tel avant le ToLocalTime (pas de double conversion).
        DateTime utc = DateTime.SpecifyKind(entry.OccurredAtUtc, DateTimeKind.Utc);
        string occurredAtLocal = utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        return new AuditRow(
            Source: entry,
            DisplayedOccurredAt: occurredAtLocal,
            DisplayedUsername: entry.Username ?? NoValue,
            DisplayedAction: entry.Action,
            DisplayedEntityType: entry.EntityType,
            DisplayedEntityId: entry.EntityId,
            DisplayedWorkstation: ShortWorkstation(entry.WorkstationId),
            HasDetail: entry.HasDetail);
    }

    /// <summary>
    /// Blank or null ids show NoValue. Longer ids keep their first 8 characters, and shorter ones
    /// are shown whole.
    /// </summary>
    private static string ShortWorkstation(string? workstationId)
        => string.IsNullOrWhiteSpace(workstationId)
            ? NoValue
            : workstationId[..Math.Min(8, workstationId.Length)];

    private async Task LoadFiltersAsync()
    {
        try
        {
            AuditFiltersDto filters = await _users.GetAuditFiltersAsync().ConfigureAwait(true);

            ObservableCollection<string> actions = new();
            foreach (string action in filters.Actions)
            {
                actions.Add(action);
            }
            AvailableActions = actions;

            ObservableCollection<string> entityTypes = new();
            foreach (string entityType in filters.EntityTypes)
            {
                entityTypes.Add(entityType);
            }
            AvailableEntityTypes = entityTypes;

            ObservableCollection<AuditAuthorDto> users = new();
            foreach (AuditAuthorDto user in filters.Users)
            {
                users.Add(user);
            }
            AvailableUsers = users;
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
    }

    /// <summary>
    /// Only the error code is logged, never the content of the entry.
    /// </summary>
    [LoggerMessage(EventId = 6670, Level = LogLevel.Warning,
        Message = "Consultation du journal d'audit refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
