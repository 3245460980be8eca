/*
 * Lets a secretary pick a date range, preview how many fiscal records the fiscal API holds for it,
 * and export them either as an Excel workbook or as a zip that adds the archived declaration PDFs.
 * An export checks the range, asks for a save path, fetches the content, turns it into four report
 * sheets, writes the bytes to a ".part" file and moves that file onto the chosen name. It then
 * records the export with the IDs of the declarations it included and reloads. LoadAsync refreshes
 * the counters and the history list; it runs on navigation and on every language-change message.
 * Both paths raise IsBusy for the length of the call and clear it in a finally block.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Reports;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Export comptable.</summary>
public sealed partial class FiscalExportsViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Sheet codes passed as the code of each ReportDocumentDto, in the order revenues, expenses,
    /// assets, payslips that Compose builds them.
    /// </summary>
    private const string RevenueSheet = "Recettes";
    private const string ExpenseSheet = "Depenses";
    private const string AssetSheet = "Immobilisations";
    private const string PayslipSheet = "Salaires";

    private readonly IFiscalApiClient _fiscal;
    private readonly IDocumentsApiClient _documents;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<FiscalExportsViewModel> _logger;

    /// <summary>
    /// Bound, nullable range ends; the constructor sets them to the previous calendar year, and
    /// LoadAsync and ExportAsync do nothing while either is null.
    /// </summary>
    [ObservableProperty] private DateTime? from;
    [ObservableProperty] private DateTime? to;
    [ObservableProperty] private int revenueCount;
    [ObservableProperty] private int expenseCount;
    [ObservableProperty] private int assetCount;
    [ObservableProperty] private int payslipCount;
    [ObservableProperty] private int declarationCount;
    /// <summary>
    /// Counts only the declarations that have a DocumentId, since only those can be put into the
    /// zip archive.
    /// </summary>
    [ObservableProperty] private int archivedCount;
    [ObservableProperty] private string archivedNotice = string.Empty;
    /// <summary>
    /// True when the server reports that the range is not fully closed; Compose adds the same
    /// condition as a "provisional" filter line on each sheet.
    /// </summary>
    [ObservableProperty] private bool isProvisional;
    [ObservableProperty] private string resultNotice = string.Empty;
    /// <summary>
    /// Replaced as a whole on each load rather than edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ExportHistoryRow> history = new();
    [ObservableProperty] private bool hasNoHistory;
    [ObservableProperty] private string errorText = string.Empty;

    public FiscalExportsViewModel(IFiscalApiClient fiscal, IDocumentsApiClient documents,
        IFilePickerService filePicker, LocalizationService localization, ISessionService session,
        IClock clock, IMessenger messenger,
        ILogger<FiscalExportsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _documents = documents;
        _filePicker = filePicker;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;
        // If today falls in year Y, the default range runs from 1 January to 31 December of Y-1.
        int previousYear = clock.Today.Year - 1;
        From = new DateTime(previousYear, 1, 1);
        To = new DateTime(previousYear, 12, 31);
        // The static lambda captures nothing, because the messenger passes the recipient back in.
        // Each language change goes through Receive and reloads the data so the localized texts
        // are rebuilt.
        messenger.Register<FiscalExportsViewModel, LanguageChangedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
    }

    /// <summary>
    /// A null current user gives a null role, so CanEdit is false; any role other than Secretary
    /// also makes exports return silently.
    /// </summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Secretary;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// The task is discarded so the message handler returns at once while the reload runs.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => _ = LoadAsync();

    [RelayCommand]
    private Task ExportWorkbookAsync() => ExportAsync(ExportFormat.Excel);

    [RelayCommand]
    private Task ExportArchiveAsync() => ExportAsync(ExportFormat.Zip);

    private async Task ExportAsync(ExportFormat format)
    {
        // Leaves without a message when the user may not edit or a bound date is empty.
        if (!CanEdit || From is not { } fromDate || To is not { } toDate) return;
        DateOnly fromCalendar = DateOnly.FromDateTime(fromDate);
        DateOnly toCalendar = DateOnly.FromDateTime(toDate);
        // Equal dates pass, so a one-day range is accepted; only an end before the start sets the
        // error.
        if (toCalendar < fromCalendar)
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }
        bool archive = format == ExportFormat.Zip;
        // Suggests a name of the form SelvoMex-yyyyMMdd-yyyyMMdd, formatted with the invariant
        // culture so the digits never follow the UI culture.
        string suggestion = string.Create(CultureInfo.InvariantCulture,
            $"SelvoMex-{fromCalendar:yyyyMMdd}-{toCalendar:yyyyMMdd}");
        string? target = _filePicker.PickSaveFile(
            _localization.GetString(archive ? "Fiscal_Exports_Archive" : "Fiscal_Exports_Workbook"),
            archive ? "*.zip" : "*.xlsx",
            suggestion);
        // A cancelled picker gives null or a blank path; nothing has been changed yet, so
        // returning here leaves the screen as it was.
        if (string.IsNullOrWhiteSpace(target)) return;
        ErrorText = string.Empty;
        ResultNotice = string.Empty;
        IsBusy = true;
        try
        {
            // Fetches the content again instead of reusing LoadAsync's result, so the file matches
            // what the server holds when the export is made.
            FiscalExportContentDto content = await _fiscal.GetExportContentAsync(fromCalendar, toCalendar);
            // Le classeur est produit d'abord, depuis le périmètre déjà lu : aucun fichier n'est
            // écrit si le document ne se compose pas (CA-15.23.3).
            byte[] workbook = FiscalWorkbookWriter.Write(Compose(content), _localization.CurrentLanguage);
            // Écriture vers un fichier temporaire puis renommage : un échec ne laisse ni export
            // partiel visé ni archive interrompue sous le nom choisi (CA-15.23.3).
            string partPath = target + ".part";
            // Stays empty for a workbook export; for a zip it holds the Id of each declaration
            // whose PDF went into the archive.
            IReadOnlyList<int> documentIds;
            try
            {
                // ConfigureAwait(true) brings the continuation back to the captured context,
                // because the code after it sets bound properties.
                documentIds = archive
                    ? await WriteArchiveAsync(partPath, workbook, content).ConfigureAwait(true)
                    : await WriteWorkbookAsync(partPath, workbook).ConfigureAwait(true);
                // overwrite: true replaces an existing file at the chosen path only once the
                // ".part" file is complete.
                File.Move(partPath, target, overwrite: true);
            }
            catch
            {
                // Any failure while writing or moving removes the temporary file and then
                // rethrows. Only API, IO and access exceptions are turned into ErrorText further
                // down.
                TryDelete(partPath);
                throw;
            }
            // Recording comes after the move, so if the API refuses it the file stays on disk and
            // the refusal is shown as ErrorText.
            await _fiscal.RecordExportAsync(
                new RecordExportRequest(fromCalendar, toCalendar, format, target, documentIds));
            // The count is the number of PDFs added, which is always zero for a workbook export.
            ResultNotice = _localization.GetFormattedString(
                "Fiscal_Exports_Written", Path.GetFileName(target), documentIds.Count);
            await LoadAsync();
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        catch (IOException exception)
        {
            ErrorText = exception.Message;
            LogRefused("IO");
        }
        catch (UnauthorizedAccessException exception)
        {
            ErrorText = exception.Message;
            LogRefused("ACCESS");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Best-effort cleanup: if deletion fails with an IO or access error, the file is left in place
    /// and the original exception goes on.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A plain workbook export holds no declaration PDFs, so it reports no document IDs.
    /// </summary>
    private static async Task<IReadOnlyList<int>> WriteWorkbookAsync(string target, byte[] workbook)
    {
        await File.WriteAllBytesAsync(target, workbook).ConfigureAwait(false);
        return [];
    }

    /// <summary>
    /// Streams a zip to the target path: first the already-built workbook, then one PDF per
    /// archived declaration. It returns the declaration Ids that actually received an entry.
    /// </summary>
    private async Task<IReadOnlyList<int>> WriteArchiveAsync(string target, byte[] workbook,
        FiscalExportContentDto content)
    {
        List<int> written = [];
        await using FileStream stream = new(target, FileMode.Create, FileAccess.Write);
        using ZipArchive archive = new(stream, ZipArchiveMode.Create);
        // The workbook always sits at the archive root under this fixed name.
        ZipArchiveEntry journals = archive.CreateEntry("journaux.xlsx", CompressionLevel.Optimal);
        await using (Stream entry = journals.Open())
        {
            await entry.WriteAsync(workbook).ConfigureAwait(false);
        }
        foreach (FiscalExportDeclarationDto declaration in content.Declarations)
        {
            // Skips declarations with no stored document and downloads that come back null or
            // empty, so ArchivedCount can be higher than the number of PDFs written.
            if (declaration.DocumentId is not { } documentId) continue;
            byte[] pdf = await _documents.DownloadArchiveAsync(documentId).ConfigureAwait(false);
            if (pdf is null || pdf.Length == 0) continue;
            // PDFs go in a "declarations" folder, named from the declaration type and period key
            // with invariant formatting.
            string entryName = string.Create(CultureInfo.InvariantCulture,
                $"declarations/{declaration.Type}-{declaration.PeriodKey}.pdf");
            ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            await using (Stream output = entry.Open())
            {
                await output.WriteAsync(pdf).ConfigureAwait(false);
            }
            written.Add(declaration.Id);
        }
        return written;
    }

    /// <summary>Quatre feuilles — aucune conversion métier : le montant stocké est redonné tel quel.</summary>
    private IReadOnlyList<ReportDocumentDto> Compose(FiscalExportContentDto content)
    {
        // Header period text shared by the four sheets, in dd/MM/yyyy form.
        string period = string.Create(CultureInfo.InvariantCulture,
            $"{content.From:dd/MM/yyyy} — {content.To:dd/MM/yyyy}");
        // An empty list when the range is fully closed; otherwise a single localized provisional
        // notice.
        IReadOnlyList<string> filters = content.IsFullyClosed
            ? []
            : [_localization.GetString("Fiscal_Exports_Provisional")];

        // Each Total call takes the same column count as its header list (4, 7, 5, 7), so the
        // total row lines up with the last column. The payslip total sums only net pay.
        ReportDocumentDto[] sheets =
        [
            Sheet(RevenueSheet, "Fiscal_Exports_Sheet_Revenues", period, filters,
                [
                    _localization.GetString("Fiscal_Exports_Col_Date"),
                    _localization.GetString("Fiscal_Exports_Col_Label"),
                    _localization.GetString("Fiscal_Exports_Col_Vat"),
                    _localization.GetString("Fiscal_Exports_Col_Amount")
                ],
                content.Revenues.Select<FiscalExportRowDto, IReadOnlyList<ReportCellDto>>(r =>
                [
                    Text(r.Date), new(r.Label ?? string.Empty), new(r.Category ?? string.Empty), Money(r.AmountCts)
                ]).ToArray(),
                Total(content.Revenues.Sum(r => r.AmountCts), 4)),
            Sheet(ExpenseSheet, "Fiscal_Exports_Sheet_Expenses", period, filters,
                [
                    _localization.GetString("Fiscal_Exports_Col_Date"),
                    _localization.GetString("Fiscal_Exports_Col_Label"),
                    _localization.GetString("Fiscal_Exports_Col_Category"),
                    _localization.GetString("Fiscal_Exports_Col_Piece"),
                    _localization.GetString("Fiscal_Exports_Col_Deductible"),
                    _localization.GetString("Fiscal_Exports_Col_VatAmount"),
                    _localization.GetString("Fiscal_Exports_Col_Amount")
                ],
                content.Expenses.Select<FiscalExportRowDto, IReadOnlyList<ReportCellDto>>(e =>
                [
                    Text(e.Date), new(e.Label ?? string.Empty), new(e.Category ?? string.Empty),
                    new(e.Reference ?? string.Empty),
                    new(_localization.GetString(e.IsDeductible ? "Common_Yes" : "Common_No")),
                    Money(e.VatCts ?? 0), Money(e.AmountCts)
                ]).ToArray(),
                Total(content.Expenses.Sum(e => e.AmountCts), 7)),
            Sheet(AssetSheet, "Fiscal_Exports_Sheet_Assets", period, filters,
                [
                    _localization.GetString("Fiscal_Exports_Col_Label"),
                    _localization.GetString("Fiscal_Exports_Col_Acquired"),
                    _localization.GetString("Fiscal_Exports_Col_Duration"),
                    _localization.GetString("Fiscal_Exports_Col_Disposed"),
                    _localization.GetString("Fiscal_Exports_Col_Amount")
                ],
                content.Assets.Select<FiscalExportAssetDto, IReadOnlyList<ReportCellDto>>(a =>
                [
                    new(a.Label), Text(a.AcquisitionDate),
                    new(a.DurationYears.ToString(CultureInfo.InvariantCulture), true, a.DurationYears),
                    new(_localization.GetString(a.IsDisposed ? "Common_Yes" : "Common_No")),
                    Money(a.AmountCts)
                ]).ToArray(),
                Total(content.Assets.Sum(a => a.AmountCts), 5)),
            Sheet(PayslipSheet, "Fiscal_Exports_Sheet_Payslips", period, filters,
                [
                    _localization.GetString("Fiscal_Exports_Col_Employee"),
                    _localization.GetString("Fiscal_Exports_Col_Month"),
                    _localization.GetString("Fiscal_Payroll_Gross"),
                    _localization.GetString("Fiscal_Payroll_Cnas"),
                    _localization.GetString("Fiscal_Exports_Col_CnasEmployer"),
                    _localization.GetString("Fiscal_Payroll_Irg"),
                    _localization.GetString("Fiscal_Payroll_Net")
                ],
                content.Payslips.Select<FiscalExportPayslipDto, IReadOnlyList<ReportCellDto>>(p =>
                [
                    new(p.EmployeeName),
                    new(string.Create(CultureInfo.InvariantCulture, $"{p.Year:0000}-{p.Month:00}")),
                    Money(p.GrossCts), Money(p.CnasEmployeeCts), Money(p.CnasEmployerCts),
                    Money(p.IrgWithheldCts), Money(p.NetPayCts)
                ]).ToArray(),
                Total(content.Payslips.Sum(p => p.NetPayCts), 7))
        ];
        return sheets;
    }

    /// <summary>
    /// Range dates fall back to today when a bound date is null. The generation date is always
    /// today, and the page orientation depends on the number of headers.
    /// </summary>
    private ReportDocumentDto Sheet(string code, string titleKey, string period,
        IReadOnlyList<string> filters, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<ReportCellDto>> rows, IReadOnlyList<ReportCellDto> totals)
        => new(code, _localization.GetString(titleKey), period,
            From is { } fromDate ? DateOnly.FromDateTime(fromDate) : _clock.Today,
            To is { } toDate ? DateOnly.FromDateTime(toDate) : _clock.Today,
            filters, headers, rows, totals, _clock.Today,
            ReportLayout.IsLandscapeFor(headers.Count));

    /// <summary>
    /// Dates are written as fixed dd/MM/yyyy text whatever the current culture.
    /// </summary>
    private static ReportCellDto Text(DateOnly date) => new(date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));

    /// <summary>
    /// Keeps the formatted text plus a numeric value in units; for example, 123456 centimes gives
    /// 1234.56.
    /// </summary>
    private static ReportCellDto Money(long centimes)
        => new(MoneyFormat.FromCentimes(centimes), true, centimes / 100m);

    /// <summary>
    /// Builds a row with the localized "Total" label in the first cell, blank cells in between and
    /// the amount in the last cell. With one column the amount overwrites the label, and with zero
    /// the array index throws.
    /// </summary>
    private ReportCellDto[] Total(long centimes, int columnCount)
    {
        ReportCellDto[] cells = new ReportCellDto[columnCount];
        cells[0] = new(_localization.GetString("Common_Total"));
        for (int index = 1; index < columnCount - 1; index++) cells[index] = new(string.Empty);
        cells[columnCount - 1] = Money(centimes);
        return cells;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Like ExportAsync, it needs both bound dates, but it does not check the role or the order
        // of the dates.
        if (From is not { } fromDate || To is not { } toDate) return;
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            FiscalExportContentDto content = await _fiscal.GetExportContentAsync(
                DateOnly.FromDateTime(fromDate), DateOnly.FromDateTime(toDate));
            RevenueCount = content.Revenues.Count;
            ExpenseCount = content.Expenses.Count;
            AssetCount = content.Assets.Count;
            PayslipCount = content.Payslips.Count;
            DeclarationCount = content.Declarations.Count;
            // Only declarations that have a stored document count as archived.
            ArchivedCount = content.Declarations.Count(d => d.DocumentId is not null);
            ArchivedNotice = _localization.GetFormattedString("Fiscal_Exports_Archived", ArchivedCount);
            IsProvisional = !content.IsFullyClosed;

            // The history is listed for the year of the end date only, so a range that spans two
            // years shows the batches of the later year.
            IReadOnlyList<ExportBatchRowDto> batches = await _fiscal.ListExportsAsync(toDate.Year);
            History = new ObservableCollection<ExportHistoryRow>(
                batches.Select(b => ExportHistoryRow.From(b, _localization)));
            // Drives the empty-history placeholder; it is computed after History is replaced.
            HasNoHistory = History.Count == 0;
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The logging method is generated from this attribute. It receives the API error code, or "IO"
    /// or "ACCESS" for file failures.
    /// </summary>
    [LoggerMessage(EventId = 6640, Level = LogLevel.Warning, Message = "Export comptable refusé : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
