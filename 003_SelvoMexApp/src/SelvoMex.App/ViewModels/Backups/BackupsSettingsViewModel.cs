/*
 * Backs the backup settings screen: it fetches the backup history from the API client, turns each
 * record into a localized display row, and derives a count and a summary of a successful backup
 * from the same list. A manual backup calls the API, then reloads the history whether the call
 * failed or not. The restore wizard is exposed to the view, and its Restored event reloads the
 * history too. IsBusy is the shared flag that disables the backup command during any call, and API
 * failures are kept as both an error key and its localized text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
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

public partial class BackupsSettingsViewModel : ViewModelBase
{
    /// <summary>Taille octet -> mega-octet (unite 1024, cf. Backups_SizeMegabytes).</summary>
    private const long BytesPerMegabyte = 1_048_576;

    private readonly IBackupsApiClient _backups;
    private readonly LocalizationService _localization;
    private readonly ILogger<BackupsSettingsViewModel> _logger;

    /// <summary>
    /// Replaced with a new collection on every refresh rather than edited in place, so the view
    /// rebinds to the whole list.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<BackupHistoryItem> Items { get; set; } = [];
    [ObservableProperty] public partial string LastBackupText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool HasSuccessfulBackup { get; set; }
    [ObservableProperty] public partial string ItemsCountText { get; set; } = string.Empty;
    [ObservableProperty] public partial string? ErrorText { get; set; }
    public RestoreWizardViewModel RestoreWizard { get; }

    public BackupsSettingsViewModel(
        RestoreWizardViewModel restoreWizard,
        IBackupsApiClient backups,
        LocalizationService localization,
        ILogger<BackupsSettingsViewModel> logger)
    {
        // The Restored handler only runs later, after the constructor has finished assigning the
        // fields, so it can safely call LoadAsync.
        RestoreWizard = restoreWizard;
        // Apres une restauration reussie, l'historique se recharge (FR14 / AC6).
        restoreWizard.Restored += async (_, _) => await LoadAsync();
        _backups = backups;
        _localization = localization;
        _logger = logger;
    }

    /// <summary>Ouvre l'assistant de restauration.</summary>
    [RelayCommand]
    private async Task OpenRestoreAsync() => await RestoreWizard.OpenAsync();

    /// <summary>
    /// Clears any earlier error on arrival so a failure from a previous visit is not shown above
    /// freshly loaded data.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        SetError(null);
        return RefreshHistoryAsync();
    }

    /// <summary>
    /// Keeps the shown message in step with ErrorKey when the key changes outside SetError, by
    /// re-reading the localized text for that key.
    /// </summary>
    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    [RelayCommand]
    private async Task LoadAsync()
    {
        SetError(null);
        await RefreshHistoryAsync();
    }

    /// <summary>Sauvegarde immediate demandee par l'utilisateur (FR24) -> Information.</summary>
    [RelayCommand(CanExecute = nameof(CanBackupNow))]
    private async Task BackupNowAsync()
    {
        try
        {
            IsBusy = true;
            SetError(null);
            var backup = await _backups.TriggerBackupAsync();
            LogManualBackupCompleted(backup.Id, backup.Success);
        }
        catch (ApiException ex)
        {
            SetError(ex.ErrorCode);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        // Runs outside the try so the list reloads even when the trigger failed; the refresh does
        // not clear the error, so a trigger failure stays visible above the reloaded rows.
        await RefreshHistoryAsync();
    }

    /// <summary>
    /// Blocks a second manual backup while any call, including a history refresh, is in progress.
    /// </summary>
    private bool CanBackupNow() => !IsBusy;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(IsBusy))
        {
            // Re-queries CanBackupNow each time IsBusy flips, which enables or disables the bound
            // button.
            BackupNowCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task RefreshHistoryAsync()
    {
        try
        {
            IsBusy = true;
            IReadOnlyList<BackupDto> backups = await _backups.GetHistoryAsync();
            Items = new ObservableCollection<BackupHistoryItem>(backups.Select(ToItem));
            ItemsCountText = string.Format(CultureInfo.CurrentCulture,
                _localization.GetString("Common_ItemsCount"), backups.Count);
            // Takes the first successful entry in the order the API returns the history; if none
            // succeeded, the never-backed-up text is shown instead.
            BackupDto? lastSuccess = backups.FirstOrDefault(b => b.Success);
            HasSuccessfulBackup = lastSuccess is not null;
            LastBackupText = lastSuccess is null
                ? _localization.GetString("Backups_LastBackupNever")
                : string.Format(CultureInfo.CurrentCulture,
                    _localization.GetString("Backups_LastBackupSummary"),
                    FormatLocalDateTime(lastSuccess.StartedAtUtc),
                    FormatSize(lastSuccess.SizeBytes));
        }
        catch (ApiException ex)
        {
            SetError(ex.ErrorCode);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Composition des colonnes d'AC2 : date locale, type, resultat,
    /// taille en Mo, destination(s), detail d'erreur eventuel. PURE (pas d'I/O).</summary>
    private BackupHistoryItem ToItem(BackupDto backup) => new(
        FormatLocalDateTime(backup.StartedAtUtc),
        _localization.GetString(GetTriggerKey(backup.TriggeredBy)),
        backup.Success,
        _localization.GetString(backup.Success ? "Backups_ResultOk" : "Backups_ResultFailed"),
        FormatSize(backup.SizeBytes),
        FormatDestinations(backup),
        backup.ErrorMessage);

    /// <summary>Cle de libelle du declencheur ; Manuel par defaut.</summary>
    private static string GetTriggerKey(BackupTrigger trigger) => trigger switch
    {
        BackupTrigger.Scheduled => "Backups_TriggerScheduled",
        BackupTrigger.AfterCashClosure => "Backups_TriggerAfterCashClosure",
        BackupTrigger.ServiceShutdown => "Backups_TriggerServiceShutdown",
        _ => "Backups_TriggerManual",
    };

    /// <summary>Heure affichee en LOCALE (kind Utc -> conversion + format culture courante).</summary>
    private static string FormatLocalDateTime(DateTime utcValue)
    {
        // Forces the Utc kind so the local conversion always happens, whatever kind the value
        // arrived with; "g" gives the culture's short date and short time.
        DateTime utc = DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);
        return utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>Taille en Mo, arrondie, au minimum 1 (AC2).</summary>
    private string FormatSize(int? sizeBytes)
    {
        if (sizeBytes is not { } bytes)
        {
            return _localization.GetString("Common_NoValue");
        }

        // Divides by 1,048,576 and rounds half to even, with a floor of 1: 5,242,880 bytes gives
        // 5, 2,621,440 bytes (2.5) gives 2, and 300,000 bytes rounds to 0 and is raised to 1.
        long megaBytes = Math.Max(1, (long)Math.Round(bytes / (double)BytesPerMegabyte));
        return string.Format(CultureInfo.CurrentCulture,
            _localization.GetString("Backups_SizeMegabytes"), megaBytes);
    }

    /// <summary>AC2 : destination(s) -> LocalPath seul, ou LocalPath + ExternalPath
    /// (externe non-nul). LocalPath=null -> aucune valeur.</summary>
    private string FormatDestinations(BackupDto backup) => backup.LocalPath is null
        ? _localization.GetString("Common_NoValue")
        : _localization.GetString(backup.ExternalPath is null
            ? "Backups_DestLocal" : "Backups_DestLocalExternal");

    /// <summary>
    /// Sets the key and the localized text together; a null code clears both.
    /// </summary>
    private void SetError(string? errorCode)
    {
        ErrorKey = errorCode;
        ErrorText = errorCode is null ? null : _localization.GetErrorMessage(errorCode);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Sauvegarde manuelle terminee : Backup {BackupId}, Success={Success}")]
    private partial void LogManualBackupCompleted(int backupId, bool success);

    /// <summary>
    /// StatusCode and ErrorCode come from the ApiException caught in both the trigger and the
    /// refresh paths.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API sauvegardes en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
