using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// Modèle de vue de l'assistant de clôture de caisse.
/// Assistant séquentiel en trois étapes : rapprochement → résumé de la journée par mode
/// de paiement, par praticien et liste des écritures manuelles → confirmation de la
/// clôture. L'absence d'écart constatée par le serveur à la prévisualisation est la
/// pré-condition qui débloque les boutons « Suivant » et « Confirmer ».
/// </summary>
public sealed partial class CashClosureWizardViewModel : ViewModelBase
{
    // Première étape de l'assistant : rapprochement.
    private const int ReconciliationStep = 1;

    // Troisième et dernier panneau de l'assistant, récapitulatif avant confirmation.
    private const int ConfirmationStep = 3;

    private readonly IRevenuesApiClient _revenues;
    private readonly LocalizationService _localization;
    private readonly ILogger<CashClosureWizardViewModel> _logger;
    private DateOnly _closureDate;

    /// <summary>L'assistant est-il affiché.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReconciliationStep))]
    [NotifyPropertyChangedFor(nameof(IsSummaryStep))]
    [NotifyPropertyChangedFor(nameof(IsConfirmationStep))]
    private bool isOpen;

    /// <summary>Numéro de l'étape en cours : <c>1</c> rapprochement, <c>2</c> résumé, <c>3</c> confirmation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReconciliationStep))]
    [NotifyPropertyChangedFor(nameof(IsSummaryStep))]
    [NotifyPropertyChangedFor(nameof(IsConfirmationStep))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private int step = ReconciliationStep;

    /// <summary>Date calendaire de la journée concernée, formatée.</summary>
    [ObservableProperty]
    private string closureDateText = string.Empty;

    /// <summary>Titre de l'en-tête de l'assistant, date de la journée intégrée.</summary>
    [ObservableProperty]
    private string titleText = string.Empty;

    // --- Étape 1 — rapprochement ---

    /// <summary>
    /// Absence d'écart stricte constatée par le serveur (<c>varianceCts == 0</c>) sur une
    /// journée non encore clôturée : seule pré-condition qui débloque « Suivant » et
    /// « Confirmer ».
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool isBalanced;

    /// <summary>Total des encaissements de la journée, libellé formaté (DA).</summary>
    [ObservableProperty]
    private string paymentsTotalText = string.Empty;

    /// <summary>Montant des lignes aux mêmes bornes que les encaissements.</summary>
    [ObservableProperty]
    private string linkedRevenueTotalText = string.Empty;

    /// <summary>Ecart entre encaissements et lignes — visible dès qu'il est non nul, base DA.</summary>
    [ObservableProperty]
    private string varianceText = string.Empty;

    /// <summary>Message d'erreur bloquant du rapprochement (journée déjà clôturée ou écart non nul) ; null s'il n'y en a pas.</summary>
    [ObservableProperty]
    private string? reconciliationErrorText;

    /// <summary>Encaissements rattachés à aucune ligne de la journée en clôture.</summary>
    [ObservableProperty]
    private ObservableCollection<ClosureAnomalyRow> anomalies = [];

    // --- Étape 2 — résumé de la journée ---

    /// <summary>Nombre de lignes en périmètre du récapitulatif de l'étape « résumé ».</summary>
    [ObservableProperty]
    private int lineCount;

    /// <summary>Total de l'attendu formaté (libellé DA).</summary>
    [ObservableProperty]
    private string totalText = string.Empty;

    /// <summary>Périmètre du récapitulatif, texte intégrant le nombre de lignes et, le cas échéant, les jours antérieurs.</summary>
    [ObservableProperty]
    private string scopeText = string.Empty;

    /// <summary>
    /// Vrai quand le périmètre inclut des lignes de jours antérieurs ; la bannière
    /// additionnelle s'affiche alors.
    /// </summary>
    [ObservableProperty]
    private bool hasPriorDays;

    /// <summary>Totaux par mode de paiement, avec leurs libellés localisés.</summary>
    [ObservableProperty]
    private ObservableCollection<RevenueTotalRow> byMethod = [];

    /// <summary>Totaux par praticien.</summary>
    [ObservableProperty]
    private ObservableCollection<RevenueTotalRow> byPractitioner = [];

    /// <summary>Écritures manuelles de la journée.</summary>
    [ObservableProperty]
    private ObservableCollection<RevenueRow> manualEntries = [];

    /// <summary>Commentaire de clôture, facultatif, envoyé en null s'il est blanc.</summary>
    [ObservableProperty]
    private string notes = string.Empty;

    // --- Étape 3 — confirmation ---

    /// <summary>Résumé chiffré affiché à la confirmation — nombre de lignes et total.</summary>
    [ObservableProperty]
    private string confirmationText = string.Empty;

    /// <summary>Drapeau de rôle, le super-administrateur seul dispose de la commande de réparation d'anomalie.</summary>
    [ObservableProperty]
    private bool canRepair;

    /// <summary>Message d'erreur du dernier appel au serveur ; null s'il n'y en a pas.</summary>
    [ObservableProperty]
    private string? errorMessage;

    public CashClosureWizardViewModel(
        IRevenuesApiClient revenues,
        ISessionService session,
        LocalizationService localization,
        ILogger<CashClosureWizardViewModel> logger)
    {
        _revenues = revenues;
        _localization = localization;
        _logger = logger;

        // The role is read once at construction. A later change of the session user does not
        // update repair rights.
        CanRepair = session.CurrentUser?.Role == UserRole.SuperAdmin;
    }

    /// <summary>Déclenché quand la clôture a réussi.</summary>
    public event EventHandler? Completed;

    /// <summary>Assistant au panneau de rapprochement.</summary>
    public bool IsReconciliationStep => Step == ReconciliationStep;

    /// <summary>Assistant au panneau de résumé de la journée.</summary>
    public bool IsSummaryStep => Step == 2;

    /// <summary>Assistant au panneau de confirmation.</summary>
    public bool IsConfirmationStep => Step == ConfirmationStep;

    /// <summary>
    /// Ouvre l'assistant pour <paramref name="closureDate"/> : réinitialise l'étape à 1,
    /// charge la prévisualisation de la clôture et rend l'assistant visible.
    /// </summary>
    public async Task OpenAsync(DateOnly closureDate)
    {
        // Stored first because the reload and the close request both read this date.
        _closureDate = closureDate;
        ClosureDateText = RevenueText.FormatDate(closureDate);
        // Built after ClosureDateText because it embeds that text.
        TitleText = string.Format(
            CultureInfo.CurrentCulture,
            _localization.GetString("Revenues_Wizard_Title"),
            ClosureDateText);
        // Reopening always restarts at reconciliation and clears the notes. The other fields are
        // only replaced once the preview returns.
        Step = ReconciliationStep;
        Notes = string.Empty;
        ErrorMessage = null;
        IsOpen = true;

        // The wizard is already visible while the preview loads. IsBusy stays true for the
        // duration of the call.
        await ReloadPreviewAsync();
    }

    /// <summary>Ferme l'assistant sans écrire.</summary>
    [RelayCommand]
    private void Cancel()
    {
        // Step and data are kept here. OpenAsync resets them on the next opening.
        IsOpen = false;
        ErrorMessage = null;
    }

    /// <summary>Passe à l'étape suivante ; conditionnée par le rapprochement hors confirmation.</summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => Step++;

    /// <summary>
    /// False at step 3, where confirmation takes over from "Next".
    /// </summary>
    private bool CanGoNext() => IsBalanced && Step < ConfirmationStep;

    /// <summary>Revient d'une étape sans perte.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Previous() => Step--;

    /// <summary>
    /// Step 1 is the first panel, so there is no going back from it.
    /// </summary>
    private bool CanGoBack() => Step > 1;

    /// <summary>
    /// Bouton unique de l'assistant — « Suivant » aux deux premières étapes,
    /// « Confirmer » à la dernière.
    /// </summary>
    [RelayCommand]
    private Task AdvanceAsync()
    {
        if (Step == ConfirmationStep)
        {
            // The single button calls the methods directly, not through the commands. It must
            // check CanExecute itself, or it would confirm or advance on an unbalanced day.
            return ConfirmCommand.CanExecute(null) ? ConfirmAsync() : Task.CompletedTask;
        }

        if (NextCommand.CanExecute(null))
        {
            Next();
        }

        return Task.CompletedTask;
    }

    /// <summary>Relance le rapprochement à la demande.</summary>
    [RelayCommand]
    private Task RecheckAsync() => ReloadPreviewAsync();

    /// <summary>Répare un encaissement orphelin (super-administrateur seul).</summary>
    [RelayCommand(CanExecute = nameof(CanRepairAnomaly))]
    private async Task RepairAsync(ClosureAnomalyRow? row)
    {
        if (row is null)
        {
            return;
        }

        ErrorMessage = null;
        try
        {
            await _revenues.RepairOrphanPaymentAsync(row.PaymentId);
            // Reload after a repair so that the anomalies, totals and balance reflect the server's
            // new state.
            await ReloadPreviewAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    /// <summary>
    /// A null row, or a user who is not super-administrator, disables repair for that row.
    /// </summary>
    private bool CanRepairAnomaly(ClosureAnomalyRow? row) => CanRepair && row?.IsRepairable == true;

    /// <summary>
    /// Confirmation finale — clôture la journée. En cas d'erreur du serveur, l'assistant
    /// revient au rapprochement et recharge la prévisualisation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Clear the previous error so a success leaves no stale message behind.
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            await _revenues.CloseCashAsync(new CloseCashRequest(_closureDate, NullIfBlank(Notes)));
            // Close the wizard before raising Completed, so subscribers see it already hidden.
            IsOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // On a refused close, return to step 1 before reloading. The new preview may no longer
            // be balanced, and staying at step 3 would leave the user on a panel they could not
            // reach again.
            Step = ReconciliationStep;
            await ReloadPreviewAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanConfirm() => IsBalanced && Step == ConfirmationStep;

    private async Task ReloadPreviewAsync()
    {
        IsBusy = true;
        try
        {
            ClosurePreviewDto preview = await _revenues.PreviewClosureAsync(_closureDate);
            Apply(preview);
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // When the preview call fails, Apply is not run, so the figures and lists keep their
            // last values. Forcing the flag to false keeps the wizard from moving on with those
            // stale figures.
            IsBalanced = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Absence d'écart stricte : une journée déjà clôturée bloque aussi le rapprochement,
    // avec son propre message d'erreur à la place de l'écart.
    private void Apply(ClosurePreviewDto preview)
    {
        LineCount = preview.LineCount;
        TotalText = RevenueText.FormatAmountDa(_localization, preview.TotalCts);
        PaymentsTotalText = RevenueText.FormatAmountDa(_localization, preview.PaymentsTotalCts);
        LinkedRevenueTotalText = RevenueText.FormatAmountDa(_localization, preview.LinkedRevenueTotalCts);

        // Balance needs both a zero variance and a day not yet closed. A closed day with zero
        // variance still blocks "Next" and "Confirm", and changing this flag re-evaluates both
        // commands.
        IsBalanced = preview.VarianceCts == 0 && !preview.AlreadyClosed;
        if (preview.AlreadyClosed)
        {
            VarianceText = string.Empty;
            // For an already closed day, the variance is hidden even if it is non-zero. Only the
            // "already closed" message is shown.
            ReconciliationErrorText = _localization.GetFormattedErrorMessage("ERR_M07_02", ClosureDateText);
        }
        else if (preview.VarianceCts != 0)
        {
            VarianceText = RevenueText.FormatAmountDa(_localization, preview.VarianceCts);
            ReconciliationErrorText = _localization.GetFormattedErrorMessage("ERR_M07_01", VarianceText);
        }
        else
        {
            VarianceText = string.Empty;
            ReconciliationErrorText = null;
        }

        // Each collection is replaced as a whole with a new instance, so the property change
        // notifies the view. Mutating the existing instance would not raise it.
        Anomalies = [.. preview.Anomalies.Select(a => ClosureAnomalyRow.From(_localization, a))];

        ByMethod = [.. preview.ByMethod.Select(m =>
            new RevenueTotalRow(
                RevenueText.FormatMethod(_localization, m.Method),
                RevenueText.FormatAmountDa(_localization, m.AmountCts),
                m.LineCount))];
        ByPractitioner = [.. preview.ByPractitioner.Select(p =>
            new RevenueTotalRow(
                RevenueText.FormatPractitioner(_localization, p.PractitionerName),
                RevenueText.FormatAmountDa(_localization, p.AmountCts),
                p.LineCount))];
        ManualEntries = [.. preview.ManualEntries.Select(e => RevenueRow.From(_localization, e))];

        // Bannière additionnelle, jours antérieurs à la journée réglée, la date la plus
        // ancienne du périmètre remonte du serveur (earliestEntryDate).
        HasPriorDays = preview.PriorDayLineCount > 0;
        ScopeText = HasPriorDays
            ? string.Format(
                CultureInfo.CurrentCulture,
                _localization.GetString("Revenues_Wizard_ScopeWithPriorDays"),
                preview.LineCount,
                preview.PriorDayLineCount,
                RevenueText.FormatDate(preview.EarliestEntryDate ?? _closureDate))
            : string.Format(
                CultureInfo.CurrentCulture,
                _localization.GetString("Revenues_Wizard_Scope"),
                preview.LineCount);

        ConfirmationText = string.Format(
            CultureInfo.CurrentCulture,
            _localization.GetString("Revenues_Wizard_Confirmation"),
            preview.LineCount,
            TotalText);
    }

    /// <summary>
    /// Whitespace-only notes are sent as null; others are trimmed, for example "  ok  " becomes
    /// "ok".
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Only the HTTP status and the server error code are logged, not the localized message.
    /// </summary>
    [LoggerMessage(EventId = 4702, Level = LogLevel.Warning,
        Message = "Assistant de clôture — appel refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);
}
