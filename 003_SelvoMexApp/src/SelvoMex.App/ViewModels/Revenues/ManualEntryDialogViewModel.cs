/*
 * Drives the dialog that records a manual revenue entry not tied to an appointment, with an
 * optional link to a patient. Open resets every field, preselects Cash and fills today's date from
 * the clock. SearchPatientAsync fills PatientResults, and SelectPatient stores the chosen patient
 * and empties the search. SaveAsync checks that the amount is a positive number of cents, then
 * sends an AddManualEntryRequest. On success it closes the dialog and raises Completed; on an
 * ApiException it keeps the dialog open with an error message and logs the failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Abstractions;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>Ajout d'un encaissement hors RDV — ligne « manual » (§ CDC M07 4.6), recherche patient optionnelle.</summary>
public sealed partial class ManualEntryDialogViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// A patient search requests only the first page, so at most this many matches are listed.
    /// </summary>
    private const int SearchPageSize = 8;

    private readonly IRevenuesApiClient _revenues;
    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<ManualEntryDialogViewModel> _logger;

    [ObservableProperty]
    private bool isOpen;

    /// <summary>Pré-rempli par <see cref="IClock.Today"/> ; éditable (§ CDC M07 4.6.4).</summary>
    [ObservableProperty]
    private string entryDateText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string label = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string amount = string.Empty;

    /// <summary>La saisie manuelle reste ouverte même hors journée ouvrée (§ JOURS_RDV — âgée ou à la carte purs · CDC M07) : aucune garde timing.</summary>
    public ManualEntryDialogViewModel(
        IRevenuesApiClient revenues,
        IPatientsApiClient patients,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<ManualEntryDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _revenues = revenues;
        _patients = patients;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        // Builds one option per PaymentMethod enum value, passing true as the third argument only
        // for Cash.
        Methods = new ObservableCollection<PaymentMethodOption>(
            Enum.GetValues<Domain.Enums.PaymentMethod>()
                .Select(m => new PaymentMethodOption(m, localization, m == Domain.Enums.PaymentMethod.Cash)));
        // Registers this instance so that Receive runs whenever a LanguageChangedMessage is sent.
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>Relabellise les moyens de paiement dans la nouvelle langue (pattern § INFOS_SESSION_FACTURE).</summary>
    public void Receive(LanguageChangedMessage message)
    {
        // Updates the existing option objects in place instead of rebuilding Methods, so the bound
        // collection instance stays the same.
        foreach (var method in Methods)
        {
            method.ApplyLabels(_localization);
        }
    }

    /// <summary>Ajoutée en base (§ CDC M06 7.7 · M07).</summary>
    public event EventHandler? Completed;

    public ObservableCollection<PaymentMethodOption> Methods { get; }

    /// <summary>
    /// Falls back to Cash when no option is selected; if several are selected, the first in enum
    /// order wins.
    /// </summary>
    private Domain.Enums.PaymentMethod SelectedMethod => Methods.FirstOrDefault(m => m.IsSelected)?.Value ?? Domain.Enums.PaymentMethod.Cash;

    /// <summary>
    /// Clears everything left from a previous entry, because Cancel and a successful save only
    /// close the dialog.
    /// </summary>
    public void Open()
    {
        Label = string.Empty;
        Amount = string.Empty;
        foreach (var method in Methods)
        {
            method.IsSelected = method.Value == Domain.Enums.PaymentMethod.Cash;
        }

        PatientSearch = string.Empty;
        PatientResults = [];
        SelectedPatient = null;
        ErrorMessage = null;
        EntryDateText = RevenueText.FormatDate(_clock.Today);
        IsOpen = true;
    }

    [ObservableProperty]
    private string patientSearch = string.Empty;

    [ObservableProperty]
    private ObservableCollection<Domain.Contracts.Patients.PatientListItemDto> patientResults = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPatientText))]
    [NotifyPropertyChangedFor(nameof(HasSelectedPatient))]
    private Domain.Contracts.Patients.PatientListItemDto? selectedPatient;

    /// <summary>Texte « Nom Prénom » affiché dans le bouton patient — vide sans sélection (repli § HORS_VUE_P01).</summary>
    public string SelectedPatientText => SelectedPatient is null ? string.Empty : $"{SelectedPatient.LastName} {SelectedPatient.FirstName}";

    /// <summary>Pilote la visibilité du libellé / nom et du bouton effacer.</summary>
    public bool HasSelectedPatient => SelectedPatient is not null;

    [ObservableProperty]
    private string? errorMessage;

    [RelayCommand]
    private async Task SearchPatientAsync()
    {
        // A blank or whitespace query empties the results without calling the API.
        if (string.IsNullOrWhiteSpace(PatientSearch))
        {
            PatientResults = [];
            return;
        }

        try
        {
            // The query is trimmed, so "  Ali " and "Ali" send the same search.
            var page = await _patients.SearchAsync(PatientSearch.Trim(), 1, SearchPageSize);
            PatientResults = new ObservableCollection<Domain.Contracts.Patients.PatientListItemDto>(page.Items);
        }
        catch (ApiException ex)
        {
            // On failure the previous results stay in place and the error is shown in the dialog.
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private void SelectPatient(Domain.Contracts.Patients.PatientListItemDto patient)
    {
        // Picking a patient empties the results and the query, which closes the suggestion list.
        SelectedPatient = patient;
        PatientResults = [];
        PatientSearch = string.Empty;
    }

    [RelayCommand]
    private void ClearPatient() => SelectedPatient = null;

    [RelayCommand]
    private void Cancel()
    {
        // Cancel leaves the typed values in place; the next Open resets them.
        IsOpen = false;
        ErrorMessage = null;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // An unparsable amount, or one that parses to zero or fewer cents, shows ERR_M07_03 and
        // skips the API call.
        if (!PaymentText.TryParseAmountCts(Amount, out var cents) || cents <= 0)
        {
            ErrorMessage = _localization.GetErrorMessage("ERR_M07_03");
            return;
        }

        ErrorMessage = null;
        // IsBusy is set only after validation passes, and the finally block clears it whether the
        // call succeeds or throws.
        IsBusy = true;
        try
        {
            await _revenues.AddManualEntryAsync(new Domain.Contracts.Revenues.AddManualEntryRequest(
                Label.Trim(), cents, SelectedMethod, SelectedPatient?.Id));
            // The dialog closes and Completed fires only after the API call returns, so listeners
            // run after the entry has been added.
            IsOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only checks that Label and Amount are not blank; the numeric check runs in SaveAsync.
    /// Changes to either property re-query this through their NotifyCanExecuteChangedFor
    /// attributes.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Label) && !string.IsNullOrWhiteSpace(Amount);

    /// <summary>
    /// Logs the HTTP status and the API error code of a rejected call as a warning.
    /// </summary>
    [LoggerMessage(EventId = 4703, Level = LogLevel.Warning, Message = "Saisie manuelle refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
