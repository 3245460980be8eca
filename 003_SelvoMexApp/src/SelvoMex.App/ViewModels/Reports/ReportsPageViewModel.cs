using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Printing.Reports;
using Microsoft.Extensions.Logging;
using System.IO;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Shell du module Rapports : alterne entre l'accueil et le rapport courant,
/// et relaie l'impression vers l'aperçu partagé et l'export Excel. Les
/// ViewModels de rapport n'ont donc pas à connaître l'aperçu ni le
/// sélecteur de fichier.
/// </summary>
public sealed partial class ReportsPageViewModel : ViewModelBase
{
    private readonly IReportsApiClient _reports;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ReportRequestStore _requests;
    private readonly ILogger<ReportsPageViewModel> _logger;
    private readonly Dictionary<ReportCode, ReportViewModelBase> _screens;
    private readonly ActMixReportViewModel _actMix;

    /// <summary>
    /// Relaie l'ouverture du dossier d'un patient depuis un rapport (page
    /// impayés) : le module Rapports ne connaît pas la navigation globale.
    /// </summary>
    public event EventHandler<int>? PatientRequested;

    public ReportsHubViewModel Hub { get; }

    public PrintPreviewViewModel Preview { get; }

    public ReportsPageViewModel(
        ReportsHubViewModel hub,
        PrintPreviewViewModel preview,
        RevenueReportViewModel revenue,
        ExpenseReportViewModel expenses,
        ProfitReportViewModel profit,
        NewPatientsReportViewModel newPatients,
        ActMixReportViewModel actMix,
        NoShowReportViewModel noShow,
        TopActsReportViewModel topActs,
        ReceivablesReportViewModel receivables,
        LabActivityReportViewModel labActivity,
        StockUsageReportViewModel stockUsage,
        IReportsApiClient reports,
        IFilePickerService filePicker,
        LocalizationService localization,
        ReportRequestStore requests,
        ILogger<ReportsPageViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(hub);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(filePicker);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(actMix);

        Hub = hub;
        Preview = preview;
        _reports = reports;
        _filePicker = filePicker;
        _localization = localization;
        _requests = requests;
        _actMix = actMix;
        _logger = logger;

        // The act mix instance is stored both here and in _actMix. OnNavigatedToAsync relies on
        // ReferenceEquals between the two to apply the category preset.
        _screens = new Dictionary<ReportCode, ReportViewModelBase>
        {
            [ReportCode.Revenue] = revenue,
            [ReportCode.Expenses] = expenses,
            [ReportCode.Profit] = profit,
            [ReportCode.NewPatients] = newPatients,
            [ReportCode.ActMix] = actMix,
            [ReportCode.NoShows] = noShow,
            [ReportCode.TopActs] = topActs,
            [ReportCode.Receivables] = receivables,
            [ReportCode.LabActivity] = labActivity,
            [ReportCode.StockUsage] = stockUsage,
        };

        // Garde-fou structurel : tout rapport déclaré au catalogue doit
        // disposer d'un écran, sinon la sélection échouerait silencieusement.
        var missing = ReportCatalog.All.Select(static d => d.Code)
            .Where(code => !_screens.ContainsKey(code))
            .ToList();
        // This check runs in the constructor, so a catalog code without a screen fails when the
        // page is built instead of being silently ignored by OnOpenRequested.
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                "Rapports déclarés au catalogue et sans écran : "
                    + string.Join(", ", missing.Select(ReportCatalog.ToDisplayCode)));
        }

        hub.OpenRequested += OnOpenRequested;

        foreach (var report in _screens.Values)
        {
            Attach(report);
        }

        // L'ouverture du dossier patient remonte de la page impayés jusqu'à
        // la navigation globale : le module Rapports ne navigue jamais seul.
        receivables.PatientRequested += (_, patientId) =>
            PatientRequested?.Invoke(this, patientId);
    }

    /// <summary>
    /// Vrai quand aucun rapport n'est affiché : l'accueil occupe alors la
    /// page. Recalculé avec <see cref="CurrentReport"/>.
    /// </summary>
    public bool IsHubVisible => CurrentReport is null;

    /// <summary>
    /// Rapport actuellement ouvert. Null = accueil (l'utilisateur choisit le
    /// rapport par une action explicite).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHubVisible))]
    public partial ReportViewModelBase? CurrentReport { get; set; }

    public override Task OnNavigatedToAsync()
    {
        // Demande en attente : ouvrir directement le rapport demandé plutôt
        // que l'accueil. Le Mix d'actes reçoit en plus le pré-filtre de
        // catégorie éventuel.
        if (_requests.Take() is var (requested, preset)
            && _screens.TryGetValue(requested, out var target))
        {
            // The preset is applied before the screen becomes current and before it loads, so the
            // first load already uses the category filter. Any other report ignores the preset.
            if (preset is { } category && ReferenceEquals(target, _actMix))
            {
                _actMix.ApplyCategoryPreset(category);
            }

            // The report is made current before its load starts, so the view switches at once and
            // IsHubVisible becomes false.
            CurrentReport = target;
            return target.OnNavigatedToAsync();
        }

        // Sinon, conserver l'accueil ou rafraîchir le rapport déjà ouvert.
        return CurrentReport?.OnNavigatedToAsync() ?? Task.CompletedTask;
    }

    private void Attach(ReportViewModelBase report)
    {
        // Closing any report clears CurrentReport, which brings the hub back through IsHubVisible.
        report.CloseRequested += (_, _) => CurrentReport = null;
        report.PrintRequested += OnPrintRequested;
        report.ExportRequested += OnExportRequested;
    }

    private void OnOpenRequested(object? sender, ReportCode code)
    {
        // A code that has no screen is ignored. The constructor check ensures every catalog code
        // has one.
        if (!_screens.TryGetValue(code, out var target))
        {
            return;
        }

        CurrentReport = target;
        // The load is not awaited, so the event handler returns immediately.
        _ = target.OnNavigatedToAsync();
    }

    private void OnPrintRequested(object? sender, DocumentPayloadDto payload)
    {
        _ = Preview.OpenForLocalPayloadAsync(payload);
    }

    private void OnExportRequested(object? sender, ReportDocumentDto report)
    {
        _ = ExportAsync(report);
    }

    /// <summary>
    /// Export Excel : nom de fichier proposé, écriture locale du classeur,
    /// puis traçage de l'export côté API. Le traçage est best-effort : un
    /// échec ne défait jamais le fichier écrit.
    /// </summary>
    private async Task ExportAsync(ReportDocumentDto report)
    {
        var code = ReportCatalog.Parse(report.ReportCode);
        // An unrecognized report code ends the export before the file picker is shown.
        if (code is null)
        {
            return;
        }

        var suggestedFileName = ReportFileName.For(
            code.Value, report.PeriodFrom, report.PeriodTo, "xlsx");

        var filter = _localization.GetString("Reports_Export_FilterLabel");
        var pickedFilePath = _filePicker.PickSaveFile(filter, "*.xlsx", suggestedFileName);
        // Null means the user cancelled the picker. No file is written and IsBusy never changes.
        if (pickedFilePath is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The workbook is built in memory in the session language, so its labels match the
            // screen.
            var bytes = ReportWorkbookWriter.Write(report, _localization.CurrentLanguage);
            // ConfigureAwait(true) resumes on the calling context, which the bound properties
            // IsBusy and ErrorKey are then set from.
            await File.WriteAllBytesAsync(pickedFilePath, bytes).ConfigureAwait(true);
            // Tracing runs only after a successful write. A write failure skips it, so a file that
            // does not exist is never recorded as exported.
            await _reports.RecordExportAsync(code.Value).ConfigureAwait(true);

            ErrorKey = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The same hyphen-to-underscore rule as ResolveLocalError, giving the key
            // "ERR_M14_03".
            ErrorKey = "ERR-M14-03".Replace('-', '_');
            LogExportFailed(report.ReportCode, ex);
        }
        catch (ApiException ex)
        {
            // The file is already written, so a tracing failure is only logged and no error key is
            // shown to the user.
            LogAuditFailed(report.ReportCode, ex.ErrorCode);
        }
        finally
        {
            // Reset on every path, including exceptions that are not caught here, so the page
            // never stays busy.
            IsBusy = false;
        }
    }

    [LoggerMessage(EventId = 6402, Level = LogLevel.Warning,
        Message = "Export du rapport {ReportCode} impossible : le fichier n'a pas pu être écrit")]
    private partial void LogExportFailed(string reportCode, Exception exception);

    [LoggerMessage(EventId = 6403, Level = LogLevel.Warning,
        Message = "Rapport {ReportCode} exporté mais non tracé ({ErrorCode}) — le fichier est bien écrit")]
    private partial void LogAuditFailed(string reportCode, string errorCode);
}
