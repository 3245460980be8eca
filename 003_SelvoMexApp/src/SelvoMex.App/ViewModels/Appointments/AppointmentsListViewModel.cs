/*
 * Fetches appointments from the API for a date range, optional practitioner and optional status,
 * then filters that cached result by search text and sorts it into display rows. Date,
 * practitioner and status changes trigger a server reload, but only once a first load has
 * succeeded; search text only refilters the cache. A version counter lets only the newest reload
 * update the list, error and busy state. Language changes rebuild the option lists, rows and error
 * text, and an appointment-changed message triggers a refresh.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Liste des rendez-vous : plage de dates, praticien, statut, recherche.
/// Les dates de consultation relevent de l'horloge de la clinique, jamais de l'horloge locale.
/// </summary>
public partial class AppointmentsListViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>, IRecipient<AppointmentChanged>
{
    /// <summary>
    /// ToDate lands six days after FromDate, so the default range covers seven calendar days
    /// counting both ends.
    /// </summary>
    internal const int DefaultRangeDays = 6;
    private const string AllPractitionersKey = "Appointments_Filter_AllPractitioners";
    private const string AllStatusesKey = "Appointments_Filter_AllStatuses";
    private const string CountKey = "Appointments_Count";
    private readonly IAppointmentsApiClient _appointments;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<AppointmentsListViewModel> _logger;
    private AppointmentDialogViewModel? _dialog;
    /// <summary>
    /// Last successful server result; ApplyRows filters and sorts it without calling the API again.
    /// </summary>
    private IReadOnlyList<AppointmentListItemDto> _loaded = Array.Empty<AppointmentListItemDto>();
    private IReadOnlyList<PractitionerOption> _practitionerSource = Array.Empty<PractitionerOption>();
    /// <summary>
    /// Set only after a successful reload; until then filter changes and change messages do not
    /// reload, and LoadAsync keeps retrying.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Incremented by each reload so that a call finishing after a newer one started can tell it is
    /// stale.
    /// </summary>
    private int _reloadVersion;

    public AppointmentsListViewModel(
        IAppointmentsApiClient appointments,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<AppointmentsListViewModel> logger)
    {
        _appointments = appointments;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        // Setting the dates here runs the change handlers, which do nothing because nothing is
        // loaded yet.
        FromDate = _clock.Today.ToDateTime(TimeOnly.MinValue);
        ToDate = _clock.Today.AddDays(DefaultRangeDays).ToDateTime(TimeOnly.MinValue);
        BuildStatusOptions();
        BuildPractitionerOptions();
        messenger.Register<AppointmentsListViewModel, LanguageChangedMessage>(
            this, static (r, m) => r.Receive(m));
        messenger.Register<AppointmentsListViewModel, AppointmentChanged>(
            this, static (r, m) => r.Receive(m));
    }

    public ObservableCollection<PractitionerOption> PractitionerOptions { get; } = new();

    public ObservableCollection<AppointmentStatusOption> StatusOptions { get; } = new();

    [ObservableProperty]
    public partial ObservableCollection<AppointmentRow> Items { get; set; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    public partial AppointmentRow? SelectedItem { get; set; }

    [ObservableProperty]
    public partial DateTime FromDate { get; set; }

    [ObservableProperty]
    public partial DateTime ToDate { get; set; }

    [ObservableProperty]
    public partial PractitionerOption? SelectedPractitioner { get; set; }

    [ObservableProperty]
    public partial AppointmentStatusOption? SelectedStatus { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial string CountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>
    /// Also called on language change, so the displayed message follows the current language for
    /// the same key.
    /// </summary>
    protected override void OnErrorKeyUpdated() =>
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>
    /// Rafraichit libelles et textes d'erreur lors d'un changement de langue.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        BuildStatusOptions();
        BuildPractitionerOptions();
        ApplyRows();
        OnErrorKeyUpdated();
    }

    /// <summary>
    /// Recharge la liste lorsqu'un rendez-vous change.
    /// </summary>
    public void Receive(AppointmentChanged message)
    {
        // Changes arriving before the first successful load are ignored; LoadAsync will fetch them
        // anyway.
        if (_isLoaded)
        {
            RefreshCommand.Execute(null);
        }
    }

    /// <summary>
    /// Rattache le dialogue d'edition ouvert par le bouton Modifier.
    /// </summary>
    public void Attach(AppointmentDialogViewModel dialog) => _dialog = dialog;

    /// <summary>
    /// Alimente le filtre praticien depuis les praticiens charges hors du module.
    /// </summary>
    public void SetPractitioners(IReadOnlyList<PractitionerOption> practitioners)
    {
        ArgumentNullException.ThrowIfNull(practitioners);
        _practitionerSource = practitioners;
        BuildPractitionerOptions();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Only the first successful load counts; after a failed call _isLoaded stays false, so a
        // later LoadAsync tries again.
        if (_isLoaded)
        {
            return;
        }
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await ReloadAsync();

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync(AppointmentRow? row)
    {
        // A row passed by the button wins over the selection; without an attached dialog or any
        // target nothing happens.
        if (_dialog is not { } dialog || (row ?? SelectedItem) is not { } target)
        {
            return;
        }
        await dialog.OpenForEditAsync(target.Id);
    }

    /// <summary>
    /// Re-evaluated when SelectedItem changes, using the same row-then-selection fallback as
    /// EditAsync.
    /// </summary>
    private bool CanEdit(AppointmentRow? row) => (row ?? SelectedItem) is not null;

    private void ReloadOnFilterChange()
    {
        if (_isLoaded)
        {
            RefreshCommand.Execute(null);
        }
    }

    private async Task ReloadAsync()
    {
        var from = DateOnly.FromDateTime(FromDate);
        var to = DateOnly.FromDateTime(ToDate);
        // A reversed range is swapped instead of rejected, so From day 10 and To day 3 query days
        // 3 to 10.
        if (to < from)
        {
            (from, to) = (to, from);
        }
        // If reload A gets version 1 and reload B starts with version 2 before A returns, A sees 1
        // != 2 and leaves the state to B.
        var version = ++_reloadVersion;
        try
        {
            IsBusy = true;
            // Clears any previous error before the call so a stale message does not stay visible.
            ErrorKey = null;
            var data = await _appointments.GetAppointmentsAsync(from, to, SelectedPractitioner?.Id,
                SelectedStatus?.Value);
            if (version != _reloadVersion)
            {
                return;
            }
            _loaded = data;
            _isLoaded = true;
            ApplyRows();
        }
        catch (ApiException ex)
        {
            if (version == _reloadVersion)
            {
                ErrorKey = ex.ErrorCode;
            }
            // Logged even for a stale call, while only the current call sets ErrorKey.
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            // A stale call must not clear the busy flag while the newer reload is still running.
            if (version == _reloadVersion)
            {
                IsBusy = false;
            }
        }
    }

    private void ApplyRows()
    {
        // Trimmed so that whitespace alone matches every appointment.
        var query = SearchText.Trim();
        // The previous selection is restored by id in the new collection, and becomes null when no
        // new row has that id.
        var selectedId = SelectedItem?.Id;
        // Sorted by start time, then by practitioner name using the current culture's comparison.
        var rows = _loaded
            .Where(appointment => Matches(appointment, query))
            .OrderBy(appointment => appointment.StartAt)
            .ThenBy(appointment => appointment.PractitionerName, StringComparer.CurrentCulture)
            .Select(ToRow)
            .ToList();
        // Items is replaced with a new collection rather than edited in place.
        Items = new ObservableCollection<AppointmentRow>(rows);
        SelectedItem = Items.FirstOrDefault(row => row.Id == selectedId);
        IsEmpty = rows.Count == 0;
        // N0 adds group separators in the current culture, so 1234 shows as "1,234" under en-US.
        CountText = _localization.GetFormattedString(CountKey, rows.Count.ToString("N0", CultureInfo.CurrentCulture));
    }

    private AppointmentRow ToRow(AppointmentListItemDto appointment) => AppointmentTextFormatter.ToRow(_localization, appointment);

    /// <summary>
    /// Only patient name and phone are searched; the name uses a culture-aware case-insensitive
    /// comparison, the phone an ordinal one.
    /// </summary>
    private static bool Matches(AppointmentListItemDto appointment, string query) =>
        query.Length == 0
        || appointment.PatientFullName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || appointment.PatientPhone.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilt on language change; the first entry with a null value stands for all statuses, and
    /// the previous choice is kept by value.
    /// </summary>
    private void BuildStatusOptions()
    {
        var selected = SelectedStatus?.Value;
        StatusOptions.Clear();
        StatusOptions.Add(new AppointmentStatusOption(null, _localization.GetString(AllStatusesKey)));
        foreach (var status in Enum.GetValues<AppointmentStatus>())
        {
            StatusOptions.Add(new AppointmentStatusOption(status,
                AppointmentTextFormatter.FormatStatus(_localization, status)));
        }
        // Assigning a new option object can run the change handler and so reload once the list has
        // loaded.
        SelectedStatus = StatusOptions.FirstOrDefault(option => option.Value == selected) ?? StatusOptions[0];
    }

    private void BuildPractitionerOptions()
    {
        var selected = SelectedPractitioner?.Id;
        PractitionerOptions.Clear();
        // The entry with a null id stands for all practitioners and is always first.
        PractitionerOptions.Add(new PractitionerOption(null, _localization.GetString(AllPractitionersKey), string.Empty));
        foreach (var practitioner in _practitionerSource)
        {
            PractitionerOptions.Add(practitioner);
        }
        // Falls back to the all-practitioners entry when the previous id is no longer in the
        // source.
        SelectedPractitioner = PractitionerOptions.FirstOrDefault(option => option.Id == selected) ?? PractitionerOptions[0];
    }

    /// <summary>
    /// Date, practitioner and status are sent to the API, so their changes go through a server
    /// reload.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => ReloadOnFilterChange();

    partial void OnToDateChanged(DateTime value) => ReloadOnFilterChange();

    partial void OnSelectedPractitionerChanged(PractitionerOption? value) => ReloadOnFilterChange();

    partial void OnSelectedStatusChanged(AppointmentStatusOption? value) => ReloadOnFilterChange();

    /// <summary>
    /// Search text is applied locally to the cached list and never calls the API.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyRows();

    /// <summary>
    /// The logging method body is generated from this attribute.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API liste des rendez-vous en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
