using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Backups;

/// <summary>
/// Assistant de restauration ECR-M17-02 — pont UI → <c>backups/restore*</c>. Le
/// contrat HTTP (<c>Api.md</c> §12.4) porte chaque étape : <c>/candidates</c>
/// (archives déclarées seules), <c>/validate</c> (contrôle structurel, sans rien
/// modifier), puis <c>/restore</c> (la base remplacée à l'identique, scellée en
/// lecture seule). La passphrase, la saisie de confirmation et le chemin
/// d'archive — donc a fortiori son contenu — ne sont jamais journalisés ici :
/// seuls la version de schéma et le code d'erreur le sont.
/// </summary>
public sealed partial class RestoreWizardViewModel : ViewModelBase
{
    /// <summary>Seul texte accepté pour confirmer la restauration — même valeur sur tous les postes.</summary>
    private const string ConfirmationWord = "RESTAURER";

    /// <summary>
    /// The step values must stay contiguous from 1 to 5. Back moves with Step--, and CanCancel,
    /// CanGoBack and the Back guard all compare ranges, so a gap or a reordering would skip or
    /// expose a tab.
    /// </summary>
    public const int StepArchive = 1;
    public const int StepPassphrase = 2;
    public const int StepVerification = 3;
    public const int StepConfirmation = 4;
    public const int StepReport = 5;

    private readonly IBackupsApiClient _backups;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<RestoreWizardViewModel> _logger;

    public RestoreWizardViewModel(
        IBackupsApiClient backups,
        LocalizationService localization,
        ISessionService session,
        ILogger<RestoreWizardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        _backups = backups;
        _localization = localization;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Émis quand la restauration a réellement remplacé la base — seule sortie
    /// par laquelle l'hôte (le panneau de l'ECR-M17-01) sait qu'il doit se
    /// reconnecter : le jeton a été purgé sous les pieds de la session.
    /// </summary>
    public event EventHandler? Restored;

    /// <summary>Vrai tant que l'assistant est affiché ; mis à faux par Annuler.</summary>
    [ObservableProperty]
    private bool _isOpen;

    /// <summary>Étape courante — entier 1..5 ; l'écran matérialise les cinq onglets à partir de cette valeur.</summary>
    [ObservableProperty]
    private int _step = StepArchive;

    /// <summary>
    /// Archives déclarées consommables. Un résultat vide est affiché tel quel
    /// (cf. <c>HasNoCandidates</c>) ; la collection n'est jamais <c>null</c>.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RestoreCandidateRow> _candidates = [];

    /// <summary>Archive choisie — la première entrée est présélectionnée au chargement.</summary>
    [ObservableProperty]
    private RestoreCandidateRow? _selectedCandidate;

    /// <summary>
    /// Phrase de chiffrement — jamais journalisée, effacée après la restauration
    /// et à l'annulation.
    /// </summary>
    [ObservableProperty]
    private string _passphrase = string.Empty;

    /// <summary>
    /// Saisie de confirmation — comparée à <see cref="ConfirmationWord"/> après
    /// <c>Trim()</c>.
    /// </summary>
    [ObservableProperty]
    private string _confirmation = string.Empty;

    /// <summary>
    /// Résultat de <c>/validate</c> — <c>null</c> tant que le contrôle n'a pas
    /// été tenté. Un refus porté par le bilan lui-même fournit son
    /// <c>ErrorCode</c>, converti en clé de ressource par <c>ToResxKey</c>.
    /// </summary>
    [ObservableProperty]
    private RestoreValidationDto? _validation;

    /// <summary>
    /// Rapport de restauration (Steps.md §4.9) — rien à afficher tant qu'il est
    /// <c>null</c>, l'étape 5 n'est atteinte qu'après un succès de <c>POST /restore</c>.
    /// </summary>
    [ObservableProperty]
    private RestoreReportDto? _report;

    /// <summary>Message d'erreur de l'étape courante — <c>null</c> quand le contrôle est sain.</summary>
    [ObservableProperty]
    private string? _errorText;

    /// <summary>Faux pendant un appel réseau — verrouille les boutons pour empêcher le double-clic (Steps.md §3.9).</summary>
    public bool CanAdvance => !IsBusy;

    /// <summary>Étape 1 : choix de l'archive.</summary>
    public bool IsArchiveStep => Step == StepArchive;

    /// <summary>Étape 2 : phrase de chiffrement.</summary>
    public bool IsPassphraseStep => Step == StepPassphrase;

    /// <summary>Étape 3 : bilan de contrôle.</summary>
    public bool IsVerificationStep => Step == StepVerification;

    /// <summary>Étape 4 : saisie de confirmation — le bouton Restaurer attend <see cref="IsConfirmed"/>.</summary>
    public bool IsConfirmationStep => Step == StepConfirmation;

    /// <summary>Étape 5 : rapport de restauration.</summary>
    public bool IsReportStep => Step == StepReport;

    /// <summary>Annuler jusqu'à l'étape 4 incluse — plus d'annulation à l'étape 5 (Steps.md §4.9).</summary>
    public bool CanCancel => Step <= StepConfirmation && !IsBusy;

    /// <summary>Permet le retour des étapes 2 à 4 — jamais sur l'étape 1 ni sur l'étape 5 (Steps.md §4.9).</summary>
    public bool CanGoBack => Step is > StepArchive and < StepReport && !IsBusy;

    /// <summary>
    /// Aucune archive consommable trouvée — l'écran affiche alors l'état vide et
    /// l'aide associée plutôt qu'une liste blanche.
    /// </summary>
    public bool HasNoCandidates => Candidates.Count == 0;

    /// <summary>
    /// Le bilan de contrôle de <c>/validate</c> est affirmatif — seul cas où
    /// l'assistant autorise la progression vers la saisie de confirmation.
    /// </summary>
    public bool IsVerified => Validation?.IsValid == true;

    /// <summary>
    /// La saisie de confirmation correspond exactement au mot attendu — seul le
    /// verrou du bouton Restaurer, la décision reste côté serveur.
    /// </summary>
    public bool IsConfirmed =>
        string.Equals(Confirmation?.Trim(), ConfirmationWord, StringComparison.Ordinal);

    /// <summary>
    /// Autorisation de <i>restaurer</i> — distincte de l'autorisation d'<i>ouvrir
    /// cet écran</i> : un rôle peut lire l'historique sans pouvoir remplacer la
    /// base. Autorisation d'affichage seulement — la décision reste celle du serveur.
    /// </summary>
    public bool CanRestore =>
        _session.CurrentUser is { Role: UserRole.Admin };

    /// <summary>
    /// Ligne de synthèse de l'étape 3 — vide tant que rien n'est affirmatif.
    /// </summary>
    public string VerificationSummary
    {
        get
        {
            // The local copy reads Validation once, so the null/IsValid test and the formatted
            // values come from the same object.
            var validation = Validation;
            return validation is { IsValid: true }
                ? _localization.GetFormattedString(
                    "Restore_VerificationSummary",
                    validation.EntryCount,
                    FormatSize(validation.TotalBytes))
                : string.Empty;
        }
    }

    /// <summary>
    /// Ouvre l'assistant à l'étape 1 et interroge <c>/candidates</c>.
    /// </summary>
    public async Task OpenAsync()
    {
        // Every field from a previous run is reset before IsOpen, so a reopened wizard never shows
        // an earlier validation, report or typed passphrase.
        Step = StepArchive;
        SelectedCandidate = null;
        Passphrase = string.Empty;
        Confirmation = string.Empty;
        Validation = null;
        Report = null;
        ErrorText = null;
        IsOpen = true;
        await LoadCandidatesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// IsConfirmed is computed, so the Restaurer button's lock re-evaluates only through this
    /// notification.
    /// </summary>
    partial void OnConfirmationChanged(string value) => OnPropertyChanged(nameof(IsConfirmed));

    [RelayCommand]
    private void Cancel()
    {
        // Step is left unchanged here. OpenAsync resets it the next time the wizard is shown.
        IsOpen = false;
        Passphrase = string.Empty;
        Confirmation = string.Empty;
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        ErrorText = null;
        switch (Step)
        {
            case StepArchive:
                // With no selection (for example, an empty candidate list), Next does nothing and
                // sets no error text.
                if (SelectedCandidate is null)
                {
                    return;
                }

                Step = StepPassphrase;
                break;
            case StepPassphrase:
                if (string.IsNullOrWhiteSpace(Passphrase))
                {
                    // ERR_M17_04 — message appliqué localement, avant tout appel :
                    // /validate n'est jamais interrogé sans phrase de chiffrement.
                    ErrorText = _localization.GetErrorMessage("ERR_M17_04");
                    break;
                }

                // Step moves to 3 before the call so the verification tab is shown while busy. If
                // the check fails, the wizard stays on step 3, and Next there advances only once
                // IsVerified is true.
                Step = StepVerification;
                await VerifyAsync().ConfigureAwait(true);
                break;
            case StepVerification:
                if (IsVerified)
                {
                    Step = StepConfirmation;
                }
                break;
            // The guarded case has to come before the plain StepConfirmation case. An unguarded
            // case placed first would subsume it, and C# rejects that.
            case StepConfirmation when IsConfirmed:
                // Le serveur contrôle de nouveau le mot de confirmation
                // (ERR_M17_08, API.md §12.4).
                await ExecuteAsync().ConfigureAwait(true);
                break;
            case StepConfirmation:
                ErrorText = _localization.GetErrorMessage("ERR_M17_08");
                break;
        }
        // Step and IsBusy changes do not notify the derived Is*Step and Can* flags on their own,
        // so every path out of Next republishes them.
        RefreshSteps();
    }

    [RelayCommand]
    private void Back()
    {
        // These bounds match CanGoBack. Step 5 is final and has no way back to the earlier tabs.
        if (Step is > StepArchive and < StepReport)
        {
            Step--;
            ErrorText = null;
            RefreshSteps();
        }
    }

    private async Task LoadCandidatesAsync()
    {
        IsBusy = true;
        try
        {
            var candidates = await _backups.ListRestoreCandidatesAsync().ConfigureAwait(true);
            Candidates = [.. candidates.Select(ToRow)];
            // This is null when the list is empty, which keeps step 1 blocked.
            SelectedCandidate = Candidates.FirstOrDefault();
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
            // OpenAsync does not call RefreshSteps, so this is what updates HasNoCandidates and
            // CanAdvance after the collection is replaced.
            RefreshSteps();
        }
    }

    private async Task VerifyAsync()
    {
        IsBusy = true;
        try
        {
            // Non-null here because step 1 refuses to advance without a selection, and this method
            // is reached only from step 2.
            var selected = SelectedCandidate!;
            var validation = await _backups.ValidateRestoreAsync(
                new ValidateRestoreRequest(selected.FilePath, Passphrase)).ConfigureAwait(true);
            Validation = validation;
            // A refusal that carries no ErrorCode leaves ErrorText null. IsVerified is still
            // false, so step 3 stays where it is without a message.
            if (validation is { IsValid: false } && validation.ErrorCode is { } errorCode)
            {
                // Le bilan lui-même porte l'échec — le message est résolu depuis
                // son code.
                ErrorText = errorCode == "ERR-M17-05"
                    ? _localization.GetFormattedErrorMessage(
                        ToResxKey(errorCode),
                        Validation.ArchiveSchemaVersion ?? "?")
                    : _localization.GetErrorMessage(ToResxKey(errorCode));
                LogRefused(errorCode);
            }
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
            // VerificationSummary and IsVerified are computed from Validation, and nothing else
            // raises their change notifications.
            OnPropertyChanged(nameof(IsVerified));
            OnPropertyChanged(nameof(VerificationSummary));
        }
    }

    private async Task ExecuteAsync()
    {
        IsBusy = true;
        try
        {
            // Reached only from step 4, which is behind the same step-1 selection check.
            var selected = SelectedCandidate!;
            var report = await _backups.RestoreAsync(
                new RestoreRequest(selected.FilePath, Passphrase, Confirmation.Trim())).ConfigureAwait(true);
            Report = report;
            // The step switches to the report before Restored is raised, so the host sees step 5
            // when it reacts. The event fires only when RestoreAsync returned without throwing.
            Step = StepReport;
            LogRestored(Report.RestoredSchemaVersion);
            Restored?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            // The passphrase is cleared in finally, so it is gone whether the restore succeeded,
            // was refused, or threw something other than ApiException.
            IsBusy = false;
            // La phrase n'est jamais conservée après l'appel POST /restore.
            Passphrase = string.Empty;
        }
    }

    private void RefreshSteps()
    {
        OnPropertyChanged(nameof(IsArchiveStep));
        OnPropertyChanged(nameof(IsPassphraseStep));
        OnPropertyChanged(nameof(IsVerificationStep));
        OnPropertyChanged(nameof(IsConfirmationStep));
        OnPropertyChanged(nameof(IsReportStep));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanAdvance));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(HasNoCandidates));
        OnPropertyChanged(nameof(IsVerified));
    }

    /// <summary>
    /// A missing creation time shows "—". Otherwise "g" gives the current culture's short date and
    /// short time.
    /// </summary>
    private RestoreCandidateRow ToRow(RestoreCandidateDto candidate) => new(
        candidate.FilePath,
        candidate.FileName,
        candidate.CreatedAtLocal?.ToString("g", CultureInfo.CurrentCulture) ?? "—",
        FormatSize(candidate.SizeBytes),
        _localization.GetString(
            candidate.IsExternal
                ? "Restore_SourceExternal"
                : "Restore_SourceLocal"));

    /// <summary>
    /// Whole mebibytes, truncated and then raised to at least 1. For example, 5,767,168 bytes (5.5
    /// MiB) shows "5 Mo", and 300,000 bytes, zero or a negative size all show "1 Mo".
    /// </summary>
    private static string FormatSize(long bytes) =>
        string.Create(
            CultureInfo.CurrentCulture,
            $"{Math.Max(1L, bytes / (1024L * 1024L))} Mo");

    /// <summary>
    /// Code de message métier vers clé RESX — même convention que l'ECR-M17-01
    /// (cf. <c>ApiErrorMapper</c>). Les codes ne s'affichent jamais nus.
    /// </summary>
    private static string ToResxKey(string errorCode) => errorCode.Replace('-', '_');

    // Aucune valeur libre n'entre ici : schéma de l'archive reconnu et code
    // d'erreur quand il y en a un — jamais son chemin, ni la passphrase.
    [LoggerMessage(
        EventId = 6730,
        Level = LogLevel.Warning,
        Message = "Restauration terminee depuis ECR-M17-02 — schema {SchemaVersion}")]
    private partial void LogRestored(string schemaVersion);

    [LoggerMessage(
        EventId = 6731,
        Level = LogLevel.Warning,
        Message = "Etape de restauration refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}

/// <summary>
/// Ligne de sélecteur — archive déclarée (<see cref="RestoreCandidateDto"/>) mise
/// en forme. Les libellés portés sont déjà ceux des ressources (<c>Restore_Source*</c>) :
/// l'écran n'a pas à recomposer les textes depuis les valeurs de l'API.
/// </summary>
public sealed record RestoreCandidateRow(
    string FilePath,
    string FileName,
    string CreatedText,
    string SizeText,
    string SourceText);
