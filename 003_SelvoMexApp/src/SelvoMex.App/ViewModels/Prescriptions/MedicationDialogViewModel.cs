/*
 * Collects the fields of a custom medication in a dialog, sends them to the prescriptions API and
 * reports the created medication through the MedicationSaved event. Open clears the form and shows
 * it. Save is enabled only while the four required fields hold non-blank text. On success it
 * raises the event and closes. On an ApiException the dialog stays open with its input and shows a
 * localized error, which is re-translated when the language changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Prescriptions;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Dialogue de creation d'un medicament personnalise du formulaire officiel (US-M04-007).</summary>
public partial class MedicationDialogViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IPrescriptionsApiClient _prescriptions;
    private readonly LocalizationService _localization;
    private readonly ILogger<MedicationDialogViewModel> _logger;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private string? errorText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string commercialName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string inn = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string form = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string strength = string.Empty;

    [ObservableProperty]
    private string packaging = string.Empty;

    [ObservableProperty]
    private string allergyFamily = string.Empty;

    public MedicationDialogViewModel(
        IPrescriptionsApiClient prescriptions,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<MedicationDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);

        _prescriptions = prescriptions;
        _localization = localization;
        _logger = logger;
        // A static lambda routes each LanguageChangedMessage to Receive without capturing this.
        messenger.Register<MedicationDialogViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Declenche apres une creation reussie ; porte le medicament cree.</summary>
    public event EventHandler<MedicationDto>? MedicationSaved;

    /// <summary>
    /// Null ErrorKey clears the message; otherwise the key is turned into text in the current
    /// language.
    /// </summary>
    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>
    /// Rebuilds ErrorText from the stored key, so a shown error follows the new language without
    /// another API call.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => OnErrorKeyUpdated();

    /// <summary>Ouvre le dialogue, vierge ; un nom saisi dans la barre d'outils du formulaire est repris.</summary>
    public void Open(string? commercialName = null)
    {
        // Resetting first drops fields and errors left from an earlier session; a prefill of "
        // abc " becomes "abc".
        Reset();
        CommercialName = commercialName?.Trim() ?? string.Empty;
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        MedicationDto created;
        try
        {
            // IsBusy is cleared in the finally block on success and on failure; exceptions other
            // than ApiException are not caught here.
            IsBusy = true;
            ErrorKey = null;
            created = await _prescriptions.CreateMedicationAsync(
                new CreateMedicationRequest(
                    CommercialName.Trim(),
                    Inn.Trim(),
                    Form.Trim(),
                    Strength.Trim(),
                    Trimmed(Packaging),
                    Trimmed(AllergyFamily)));
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // Returning skips the event and Close, so the user keeps the entered values and can
            // correct them.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        LogMedicationCreated(created.Id);
        // Handlers receive the created DTO before Close resets the form fields.
        MedicationSaved?.Invoke(this, created);
        Close();
    }

    /// <summary>
    /// Whitespace-only input counts as empty, e.g. "  " trims to length 0; Packaging and
    /// AllergyFamily are optional and not checked.
    /// </summary>
    private bool CanSave()
        => CommercialName.Trim().Length > 0
        && Inn.Trim().Length > 0
        && Form.Trim().Length > 0
        && Strength.Trim().Length > 0;

    /// <summary>
    /// Optional fields go out as null when blank, e.g. "  " gives null and " a " gives "a".
    /// </summary>
    private static string? Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void Close()
    {
        // Hides the dialog, then clears every field and the error key.
        IsOpen = false;
        Reset();
    }

    private void Reset()
    {
        CommercialName = string.Empty;
        Inn = string.Empty;
        Form = string.Empty;
        Strength = string.Empty;
        Packaging = string.Empty;
        AllergyFamily = string.Empty;
        ErrorKey = null;
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Medicament personnalise {MedicationId} enregistre (RG-M04-007)")]
    private partial void LogMedicationCreated(int medicationId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Enregistrement de medicament en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);
}
