/*
 * Builds the expense report screen from server data and turns it into an exportable document. On
 * first use, LoadReferencesAsync fetches expense categories and suppliers once and fills the two
 * filter drop-downs. BuildQuery sends the period and any selected category or supplier id. Apply
 * turns the returned payload into table rows, per-category totals with chart colours, the
 * localized grand totals and the pie series. Compose reads those same rows and stored totals to
 * build headers, cells and a footer. A language change rebuilds only the filter options.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;
using LiveChartsCore;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Expense report view model: one row per recorded expense with its VAT, a spend-by-category
/// breakdown for the chart, and category / supplier filters, plus the grand totals (TTC and
/// the deductible VAT).
/// </summary>
public sealed partial class ExpenseReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Required by LoadReferencesAsync to fetch categories and suppliers.
    /// </summary>
    private readonly IExpensesApiClient _expenses;
    /// <summary>
    /// Stored by Apply so that Compose can print the server's totals in the export footer.
    /// </summary>
    private long _totalTtcCts;
    private long _vatTotalCts;
    /// <summary>
    /// Becomes true only after both reference lists load, so a failed attempt is retried on the
    /// next call.
    /// </summary>
    private bool _referencesLoaded;

    /// <summary>Selected expense category (null = all categories), applied on the next load.</summary>
    [ObservableProperty]
    private int? selectedCategoryId;

    /// <summary>Selected supplier (null = all suppliers), applied on the next load.</summary>
    [ObservableProperty]
    private int? selectedSupplierId;

    /// <summary>
    /// Reference data used for filter options, localized category names and export filter labels.
    /// It stays empty until LoadReferencesAsync succeeds, so every lookup until then finds nothing.
    /// </summary>
    private IReadOnlyList<ExpenseCategoryDto> _categories = [];
    private IReadOnlyList<SupplierDto> _suppliers = [];

    [ObservableProperty]
    private ObservableCollection<ExpenseReportRow> rows = [];

    [ObservableProperty]
    private ObservableCollection<ExpenseCategoryTotal> categoryTotals = [];

    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string vatTotalText = string.Empty;

    [ObservableProperty]
    private IEnumerable<ISeries> categorySeries = [];

    /// <summary>Filter options for the expense category; a null id reads as "all".</summary>
    [ObservableProperty]
    private ObservableCollection<ReportFilterOption> categories = [];

    /// <summary>Filter options for the supplier; a null id reads as "all".</summary>
    [ObservableProperty]
    private ObservableCollection<ReportFilterOption> suppliers = [];

    /// <summary>Initialises the expense report with the shared dependencies.</summary>
    public ExpenseReportViewModel(
        IReportsApiClient reports,
        IExpensesApiClient expenses,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.Expenses, reports, localization, clock, messenger)
    {
        // Rejects a missing client at construction rather than failing later during a load.
        ArgumentNullException.ThrowIfNull(expenses);
        _expenses = expenses;
    }

    /// <inheritdoc />
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate)
    {
        // A null id is sent as is, meaning that filter is not applied.
        return new ReportQueryDto(
            From: fromDate,
            To: toDate,
            CategoryId: SelectedCategoryId,
            SupplierId: SelectedSupplierId);
    }

    /// <inheritdoc />
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without an expense section is treated as an empty report, so the screen shows
        // no rows, zero totals and IsEmpty set.
        var report = payload.Expenses ?? new ExpenseReportDto([], 0, 0, []);

        var rowItems = new ObservableCollection<ExpenseReportRow>();
        foreach (var row in report.Rows)
        {
            rowItems.Add(ExpenseReportRow.From(row, CategoryLabel(row.CategoryLabel)));
        }

        // The whole collection is replaced rather than cleared and refilled, so bindings see one
        // property change.
        Rows = rowItems;

        var totals = new ObservableCollection<ExpenseCategoryTotal>();
        // The position in ByCategory picks the colour, so colours follow the server's order. For
        // example, the third category gets ReportCharts.ColorAt(2).
        foreach (var (breakdown, index) in report.ByCategory.Select((b, i) => (b, i)))
        {
            totals.Add(ExpenseCategoryTotal.From(
                breakdown, CategoryLabel(breakdown.Label), ReportCharts.ColorAt(index)));
        }

        CategoryTotals = totals;
        _totalTtcCts = report.TotalTtcCts;
        _vatTotalCts = report.VatDeductibleCts;
        TotalText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(report.TotalTtcCts));
        VatTotalText = Localization.GetFormattedString(
            "Common_AmountDa", ReportText.Money(report.VatDeductibleCts));
        // Emptiness is judged by the rows alone, even when category totals are present.
        IsEmpty = report.Rows.Count == 0;
        // Must run after CategoryTotals is assigned, because the series is built from it.
        BuildCategorySeries();
    }

    /// <inheritdoc />
    protected override ReportDocumentDto Compose()
    {
        var headers = new List<string>
        {
            Localization.GetString("Reports_Rpt02_ColDate"),
            Localization.GetString("Reports_Rpt02_ColCategory"),
            Localization.GetString("Reports_Rpt02_ColSupplier"),
            Localization.GetString("Reports_Rpt02_ColLabel"),
            Localization.GetString("Reports_Rpt02_ColPiece"),
            Localization.GetString("Reports_Rpt02_ColAmount"),
            Localization.GetString("Reports_Rpt02_ColVat"),
        };

        // Export rows come from the displayed rows, so they carry the same localized labels and
        // formatting.
        var rows = Rows
            .Select(row => (IReadOnlyList<ReportCellDto>)BuildCells(row))
            .ToList();
        // Seven cells line up with the seven headers: the "total" caption goes in the date column,
        // four blanks follow, and the amounts sit under the amount and VAT columns. The text shows
        // the stored server totals, while the numeric value is the sum of the row values.
        var footer = new List<ReportCellDto>
        {
            new(Localization.GetString("Reports_Total"), false, null),
            new(string.Empty, false, null),
            new(string.Empty, false, null),
            new(string.Empty, false, null),
            new(string.Empty, false, null),
            new(ReportText.Money(_totalTtcCts), true, Rows.Sum(r => r.AmountValue)),
            new(ReportText.Money(_vatTotalCts), true, Rows.Sum(r => r.VatValue)),
        };

        // Page orientation is chosen from the column count, which is seven here.
        return new ReportDocumentDto(
            DisplayCode, Title, PeriodLabel, LoadedFrom, LoadedTo,
            [.. ActiveFilterLabels()], headers, rows, footer, Today, ReportLayout.IsLandscapeFor(headers.Count));
    }

    private static List<ReportCellDto> BuildCells(ExpenseReportRow row) =>
    [
        new(row.Date, false, null),
        new(row.Category, false, null),
        new(row.Supplier, false, null),
        new(row.Label, false, null),
        new(row.PieceRef, false, null),
        new(row.AmountText, true, row.AmountValue),
        new(row.VatText, true, row.VatValue),
    ];

    /// <summary>Human-readable labels for the filters currently applied, for the export header.</summary>
    private IEnumerable<string> ActiveFilterLabels()
    {
        // A category filter is listed only if its id is found among the loaded categories, so an
        // unknown id adds no line.
        if (SelectedCategoryId is { } categoryId
            && _categories.FirstOrDefault(c => c.Id == categoryId) is { } category)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Category", CategoryLabel(category.LabelFr));
        }

        // The supplier caption comes from the displayed option collection, not from the raw
        // supplier list.
        if (SelectedSupplierId is { } supplierId
            && Suppliers.FirstOrDefault(s => s.Id == supplierId) is { } supplier)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Supplier", supplier.Label);
        }
    }

    /// <summary>
    /// Shows a French category label in the active UI language, keeping the French label as
    /// fallback.
    /// </summary>
    private string CategoryLabel(string frenchLabel) => ReportText.ReferenceLabel(
        frenchLabel,
        _categories.FirstOrDefault(c => string.Equals(c.LabelFr, frenchLabel, StringComparison.Ordinal))?.LabelAr,
        Localization.CurrentLanguage);

    /// <inheritdoc />
    protected override void OnLanguageChanged()
    {
        // The "all" option labels and category names follow the UI language; the current
        // selection is kept by id.
        BuildFilterOptions();
    }

    /// <inheritdoc />
    protected override async Task LoadReferencesAsync()
    {
        // Once both lists have loaded, later calls return immediately.
        if (_referencesLoaded)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so later property updates run
            // where the call began. If the supplier call fails, the new categories are kept but
            // the flag stays false.
            _categories = await _expenses.GetCategoriesAsync().ConfigureAwait(true);
            _suppliers = await _expenses.GetSuppliersAsync().ConfigureAwait(true);
            _referencesLoaded = true;
            BuildFilterOptions();
        }
        catch (ApiException exception)
        {
            // Only API errors are caught and shown. Other exceptions reach the caller.
            ErrorMessage = ReportText.ResolveError(Localization, exception);
        }
    }

    /// <summary>Rebuilds both filter drop-downs in the active UI language, keeping the selection.</summary>
    private void BuildFilterOptions()
    {
        // The ids are saved before the collections are replaced, so the selection can be restored
        // afterwards.
        var categoryId = SelectedCategoryId;
        var supplierId = SelectedSupplierId;

        var categoryOptions = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllCategories")),
        };
        foreach (var option in _categories.Select(c => new ReportFilterOption(c.Id, CategoryLabel(c.LabelFr))))
        {
            categoryOptions.Add(option);
        }

        Categories = categoryOptions;

        var supplierOptions = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllSuppliers")),
        };
        foreach (var option in _suppliers.Select(s => new ReportFilterOption(s.Id, s.Name)))
        {
            supplierOptions.Add(option);
        }

        Suppliers = supplierOptions;
        // Reassigning the saved ids undoes any selection reset caused by swapping the bound
        // collections.
        SelectedCategoryId = categoryId;
        SelectedSupplierId = supplierId;
    }

    private void BuildCategorySeries()
    {
        // Only categories with a positive amount become slices. With totals of 5000 and 0, one
        // slice is drawn. Each slice keeps the colour given by its original position in Apply.
        var slices = CategoryTotals.Where(t => t.AmountCts > 0).ToList();
        var series = new List<ISeries>();
        series.AddRange(slices.Select(total => ReportCharts.Slice(total.AmountCts, total.Label, total.ColorHex)));

        CategorySeries = series;
    }
}
