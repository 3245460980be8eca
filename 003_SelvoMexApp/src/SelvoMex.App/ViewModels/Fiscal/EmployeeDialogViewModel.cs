using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Dialogue de saisie/modification d'un employé : le <b>salaire de poste</b>
/// (traitement de base) et les <b>indemnités</b> fixes, en DH — le ressort des
/// versements d'avance. Libellés via la <b>source unique</b>
/// (<see cref="LocalizationService"/>) ; l'erreur de montant est affichée
/// <b>dans</b> le dialogue (message métier) — aucun message en dur.
/// </summary>
public sealed partial class EmployeeDialogViewModel : ViewModelBase
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<EmployeeDialogViewModel> _logger;
    private int? _employeeId;

    /// <summary>
    /// Constructeur : exige l'<b>horloge du domaine</b> (<see cref="IClock"/>).
    /// </summary>
    public EmployeeDialogViewModel(
        IFiscalApiClient fiscal,
        LocalizationService localization,
        IClock clock,
        ILogger<EmployeeDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _localization = localization;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Vrai tant que le dialogue est ouvert.</summary>
    [ObservableProperty]
    private bool isOpen;

    /// <summary>Émis à l'enregistrement réussi (la vue rafraîchit la grille).</summary>
    public event EventHandler? Saved;

    /// <summary>Titre (création / édition) — source unique des libellés.</summary>
    [ObservableProperty]
    private string title = string.Empty;

    /// <summary>Nom de famille.</summary>
    [ObservableProperty]
    private string lastName = string.Empty;

    /// <summary>Prénom.</summary>
    [ObservableProperty]
    private string firstName = string.Empty;

    /// <summary>Poste.</summary>
    [ObservableProperty]
    private string position = string.Empty;

    /// <summary>Numéro CNSS (optionnel).</summary>
    [ObservableProperty]
    private string socialSecurityNumber = string.Empty;

    /// <summary>Date d'embauche.</summary>
    [ObservableProperty]
    private DateOnly? hireDate;

    /// <summary>Salaire de poste (base), en DH saisis (ex. "8000,00").</summary>
    [ObservableProperty]
    private string postSalaryText = string.Empty;

    /// <summary>Indemnités, en DH saisis ; vide ⇒ 0.</summary>
    [ObservableProperty]
    private string allowancesText = string.Empty;

    /// <summary>Erreur de montant (vide si aucune, saisie invalide sinon).</summary>
    [ObservableProperty]
    private string errorText = string.Empty;

    /// <summary>Ouvre en création (champs vides, embauche = aujourd'hui — horloge du domaine).</summary>
    public void OpenForCreate()
    {
        // The id must be cleared here because the same instance is reused. Otherwise a create
        // opened after an edit would update the previous employee.
        _employeeId = null;
        Title = _localization.GetString("Fiscal_Employee_CreateTitle");
        LastName = string.Empty;
        FirstName = string.Empty;
        Position = string.Empty;
        SocialSecurityNumber = string.Empty;
        // The default hire date comes from the injected clock, which is why the constructor
        // requires it.
        HireDate = _clock.Today;
        PostSalaryText = string.Empty;
        AllowancesText = string.Empty;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    /// <summary>Ouvre en modification (pré-remplit depuis l'<paramref name="employee"/>).</summary>
    public void OpenForEdit(EmployeeDto employee)
    {
        ArgumentNullException.ThrowIfNull(employee);
        _employeeId = employee.Id;
        Title = _localization.GetString("Fiscal_Employee_EditTitle");
        LastName = employee.LastName;
        FirstName = employee.FirstName;
        Position = employee.Position;
        // A missing CNSS number is shown as empty text, so saving sends an empty string rather
        // than null.
        SocialSecurityNumber = employee.SocialSecurityNumber ?? string.Empty;
        HireDate = employee.HireDate;
        // Amounts are held in centimes and shown in DH. For example, 800000 centimes become 8000
        // DH, which SaveAsync parses back to centimes.
        PostSalaryText = MoneyFormat.FromCentimes(employee.PostSalaryCts);
        AllowancesText = MoneyFormat.FromCentimes(employee.AllowancesCts);
        ErrorText = string.Empty;
        IsOpen = true;
    }

    /// <summary>Enregistre ; erreurs domaine affichées dans le dialogue (jamais de message en dur).</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Montants : DH saisis ⇒ centimes ; saisie invalide ⇒ ERR-M15-14.
        if (!PaymentText.TryParseAmountCts(PostSalaryText, out var postSalaryCts))
        {
            // The message comes from the localization service, so no text is hard-coded.
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        // Indemnités vides ⇒ 0 (champ optionnel) ; saisie invalide ⇒ idem
        // ERR-M15-14.
        var allowancesCts = 0L;
        // A blank allowances field skips parsing and keeps the 0 set above. Only non-blank text is
        // parsed, and text that fails to parse stops the save.
        if (!string.IsNullOrWhiteSpace(AllowancesText)
            && !PaymentText.TryParseAmountCts(AllowancesText, out allowancesCts))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        // This clears any earlier validation or API error before the call.
        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            var request = new SaveEmployeeRequest(
                LastName, FirstName, Position, SocialSecurityNumber,
                HireDate, postSalaryCts, allowancesCts);
            // A null id means create mode. Only OpenForEdit sets an id.
            if (_employeeId is { } id)
            {
                await _fiscal.UpdateEmployeeAsync(id, request);
            }
            else
            {
                await _fiscal.CreateEmployeeAsync(request);
            }

            // The dialog closes and Saved fires only after the API call returns. On an
            // ApiException the dialog stays open with the message.
            IsOpen = false;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // Only ApiException is handled here. Any other exception propagates, but the finally
            // block still clears IsBusy.
            ErrorText = _localization.Describe(ex);
            LogSaveRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Annule et ferme le dialogue.</summary>
    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [LoggerMessage(EventId = 6571, Level = LogLevel.Warning, Message = "Enregistrement d'employé refusé ({ErrorCode})")]
    private partial void LogSaveRefused(string errorCode);
}
