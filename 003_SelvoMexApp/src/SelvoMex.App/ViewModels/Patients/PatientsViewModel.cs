/*
 * Drives the patient list page, where typing, paging, navigation, patient-created messages and
 * language changes all end in one SearchAsync. That method asks the API for one page of matches
 * and turns each row into display text. Page and TotalCount feed PageCount, the summary text and
 * the enabled state of both paging commands through generated change notifications. A result is
 * dropped when the search text has changed while the request was running.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.Domain.Contracts.Patients;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Patients;

/// <summary>
/// Liste des patients (page Patients) : recherche paginée par nom, téléphone ou code-barres
/// (relancée après une courte pause de frappe), ouverture d'une fiche, création d'un patient par
/// <see cref="PatientDialogViewModel"/>. La liste se recharge après chaque création ou modification.
/// </summary>
public sealed partial class PatientsViewModel : ViewModelBase,
    IRecipient<PatientCreatedMessage>,
    IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// PageSize is both the size sent with each request and the divisor in PageCount, so changing
    /// it keeps the two consistent.
    /// </summary>
    private const int PageSize = 50;
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(300);

    private readonly IPatientsApiClient _patients;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<PatientsViewModel> _logger;
    /// <summary>
    /// Token source of the latest pending delayed search, replaced on every keystroke so older
    /// delays can be cancelled.
    /// </summary>
    private CancellationTokenSource? _pendingSearch;

    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private ObservableCollection<PatientListItem> patients = [];
    [ObservableProperty] private PatientListItem? selectedPatient;
    [ObservableProperty] private string? errorText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextPage), nameof(HasPreviousPage), nameof(PageSummary))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand), nameof(PreviousPageCommand))]
    private int page = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextPage), nameof(PageCount), nameof(PageSummary), nameof(HasNoResults))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int totalCount;

    public PatientsViewModel(
        IPatientsApiClient patients,
        IPatientNavigationService navigation,
        PatientDialogViewModel dialog,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<PatientsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _patients = patients;
        _navigation = navigation;
        Dialog = dialog;
        _localization = localization;
        _logger = logger;
        messenger.Register<PatientCreatedMessage>(this);
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>Dialogue de création et de modification d'un patient.</summary>
    public PatientDialogViewModel Dialog { get; }

    /// <summary>
    /// Ceiling division with a floor of one: 0 patients gives 1 page, 50 gives (50+49)/50 = 1, and
    /// 51 gives (51+49)/50 = 2. An empty list still reads as page 1 of 1.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);

    public bool HasNextPage => Page < PageCount;

    public bool HasPreviousPage => Page > 1;

    /// <summary>
    /// Also depends on IsBusy, which has no generated link to this property, so SearchAsync raises
    /// this change itself in its finally block.
    /// </summary>
    public bool HasNoResults => !IsBusy && TotalCount == 0;

    public string PageSummary => _localization.GetFormattedString("Patients_PageSummary", Page, PageCount, TotalCount);

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// Reruns the current text on the current page, which also rebuilds each row's localized
    /// gender, age and balance text through ToItem.
    /// </summary>
    public void Receive(PatientCreatedMessage message) => _ = SearchAsync();

    public void Receive(LanguageChangedMessage message) => _ = SearchAsync();

    /// <summary>
    /// An empty key clears the message, and any other key is turned into a localized error text.
    /// </summary>
    protected override void OnErrorKeyUpdated()
        => ErrorText = string.IsNullOrEmpty(ErrorKey) ? null : _localization.GetErrorMessage(ErrorKey);

    // Chaque frappe repousse la recherche ; seule la derniere part, depuis la premiere page.
    partial void OnSearchTextChanged(string value)
    {
        // Swaps the new source in atomically and cancels the previous one. Typing "d", "du", "dup"
        // quickly cancels the first two delays, so only "dup" is searched, 300 ms after the last
        // key.
        var pending = new CancellationTokenSource();
        Interlocked.Exchange(ref _pendingSearch, pending)?.Cancel();
        _ = SearchAfterDelayAsync(pending.Token);
    }

    /// <summary>Premier chargement de la page (première page, recherche vide).</summary>
    [RelayCommand]
    private Task LoadAsync()
    {
        Page = 1;
        return SearchAsync();
    }

    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private Task NextPageAsync()
    {
        Page++;
        return SearchAsync();
    }

    [RelayCommand(CanExecute = nameof(HasPreviousPage))]
    private Task PreviousPageAsync()
    {
        Page--;
        return SearchAsync();
    }

    [RelayCommand]
    private void OpenPatient(PatientListItem? patient)
    {
        // A row passed as the command parameter wins over the selected row. With neither there is
        // nothing to open.
        if ((patient ?? SelectedPatient) is { } target)
        {
            _navigation.ShowPatient(target.Id);
        }
    }

    [RelayCommand]
    private void NewPatient() => Dialog.Open();

    [RelayCommand]
    private void EditPatient(PatientListItem? patient)
    {
        if ((patient ?? SelectedPatient) is { } target)
        {
            Dialog.OpenForEdit(target.Id);
        }
    }

    private async Task SearchAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The continuation stays on the UI thread, because Page and the bound list are set
            // after the await.
            await Task.Delay(SearchDelay, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A new query restarts at page 1, since the old page number may lie beyond the new page
        // count.
        Page = 1;
        await SearchAsync().ConfigureAwait(true);
    }

    private async Task SearchAsync()
    {
        // The trimmed text is captured before the await so it can be compared with the live text
        // when the response arrives.
        var query = SearchText.Trim();
        IsBusy = true;
        ErrorKey = string.Empty;
        try
        {
            var result = await _patients.SearchAsync(query, Page, PageSize).ConfigureAwait(true);
            // The comparison is ordinal on trimmed text, so typing only trailing spaces keeps the
            // result.
            if (!string.Equals(query, SearchText.Trim(), StringComparison.Ordinal))
            {
                // Une frappe plus recente a relance la recherche : ce resultat est perime.
                return;
            }

            // The whole collection is replaced, raising a single Patients change instead of one
            // notification per item.
            Patients = new ObservableCollection<PatientListItem>(result.Items.Select(ToItem));
            TotalCount = result.TotalCount;
            LogSearched(result.Items.Count, result.TotalCount);
        }
        catch (ApiException exception)
        {
            // On failure the previous rows and TotalCount are left in place, and only the error is
            // shown.
            ErrorKey = exception.ErrorCode;
            LogSearchFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(HasNoResults));
        }
    }

    /// <summary>
    /// Converts one API row into display text. A missing barcode becomes an empty string, and the
    /// debt flag is true only for a balance above zero cents.
    /// </summary>
    private PatientListItem ToItem(PatientListItemDto patient) => new(
        patient.Id,
        patient.LastName,
        patient.FirstName,
        PatientTextFormatter.FormatFullName(patient.LastName, patient.FirstName),
        PatientTextFormatter.FormatGender(_localization, patient.Gender),
        PatientTextFormatter.FormatAge(_localization, patient.AgeYears, patient.IsBirthDateEstimated),
        PatientTextFormatter.FormatOptional(_localization, patient.Phone),
        patient.Barcode ?? string.Empty,
        PatientTextFormatter.FormatBalance(_localization, patient.OutstandingBalanceCts),
        patient.OutstandingBalanceCts > 0,
        patient.HasCriticalHistory,
        PatientTextFormatter.FormatUtcDate(patient.CreatedAtUtc));

    [LoggerMessage(Level = LogLevel.Debug, Message = "Recherche de patients : {Count} sur {Total}")]
    private partial void LogSearched(int count, int total);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Recherche de patients refusee ({StatusCode}, {ErrorCode})")]
    private partial void LogSearchFailed(int statusCode, string errorCode);
}
