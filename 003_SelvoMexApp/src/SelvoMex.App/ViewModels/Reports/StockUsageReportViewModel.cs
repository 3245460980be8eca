/*
 * Drives the stock usage report: it loads the stock item list once to fill a filter, sends the
 * selected item with the date range as the query, and turns the returned payload into table rows,
 * totals and a column chart. It then builds a printable document from those same rows. The base
 * class calls LoadReferencesAsync, BuildQuery, Apply and Compose. Compose reads Rows and the
 * stored total valuation, so it reflects the most recent Apply. Rebuilding the filter options
 * after a language change keeps the current selection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>ViewModel for report 10 — stock usage.</summary>
public sealed partial class StockUsageReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// The chart shows only the first ten rows, in the order the payload lists them, while the
    /// table and the document show every row.
    /// </summary>
    private const int ChartItemCount = 10;

    private readonly IStockApiClient _stock;

    /// <summary>
    /// Set only after a successful fetch, so a failed load is tried again on the next call.
    /// </summary>
    private bool _itemsLoaded;
    /// <summary>
    /// Kept from the last Apply so that Compose can write the totals row without the payload.
    /// </summary>
    private long _totalValuationCts;
    /// <summary>
    /// Cached item list, reused when the options are rebuilt for a new language; it stays empty
    /// until a load succeeds.
    /// </summary>
    private IReadOnlyList<StockItemRowDto> _itemList = [];

    [ObservableProperty]
    private ObservableCollection<StockUsageRow> rows = [];

    [ObservableProperty]
    private ObservableCollection<ReportFilterOption> items = [];

    [ObservableProperty]
    private int? selectedItemId;

    [ObservableProperty]
    private string totalValuationText = string.Empty;

    [ObservableProperty]
    private string belowThresholdText = string.Empty;

    [ObservableProperty]
    private bool hasBelowThreshold;

    [ObservableProperty]
    private IEnumerable<ISeries> series = [];

    [ObservableProperty]
    private IEnumerable<Axis> axes = [];

    [ObservableProperty]
    private IEnumerable<Axis> valueAxes = [ReportCharts.ValueAxis()];

    public StockUsageReportViewModel(
        IReportsApiClient reports,
        IStockApiClient stock,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.Rpt10, reports, localization, clock, messenger)
    {
        ArgumentNullException.ThrowIfNull(stock);
        _stock = stock;
    }

    protected override async Task LoadReferencesAsync()
    {
        if (_itemsLoaded)
        {
            return;
        }

        try
        {
            var list = await _stock.GetListAsync(null, null, StockAlertFilter.All, true).ConfigureAwait(true);
            _itemList = list.Rows;
            _itemsLoaded = true;
            BuildItemOptions();
        }
        catch (ApiException ex)
        {
            // The error is shown through ErrorMessage instead of propagating, and Items keeps
            // whatever options it already had.
            ErrorMessage = ReportText.ResolveError(Localization, ex);
        }
    }

    /// <inheritdoc />
    protected override void OnLanguageChanged() => BuildItemOptions();

    private void BuildItemOptions()
    {
        // The id is saved before Items is replaced and written back afterwards, so a language
        // change doesn't drop the filter.
        var keep = SelectedItemId;
        // The first option has a null id, which BuildQuery sends as no item filter.
        var list = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllStockItems")),
        };

        foreach (var item in _itemList.Select(i => new ReportFilterOption(i.Id, i.Name)))
        {
            list.Add(item);
        }

        Items = list;
        SelectedItemId = keep;
    }

    /// <inheritdoc />
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) => new(
        From: fromDate,
        To: toDate,
        StockItemId: SelectedItemId);

    /// <inheritdoc />
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A missing StockUsage section is treated as an empty report with a zero total and a zero
        // below-threshold count.
        var stock = payload.StockUsage ?? new StockUsageReportDto([], 0, 0);
        _totalValuationCts = stock.TotalValuationCts;

        // Each row keeps both formatted text and raw numbers: OutQuantity feeds the chart and
        // ValuationValue feeds the document's valuation cell.
        Rows = new ObservableCollection<StockUsageRow>(stock.Rows.Select(r => new StockUsageRow(
            r.Name,
            r.Unit,
            ReportRowFormat.Quantity(r.InQuantity),
            ReportRowFormat.Quantity(r.OutQuantity),
            r.OutQuantity,
            ReportRowFormat.Quantity(r.CurrentQuantity),
            ReportRowFormat.Quantity(r.AlertThreshold),
            ReportText.Money(r.OutValuationCts),
            ReportText.MoneyValue(r.OutValuationCts),
            r.IsBelowThreshold)));

        TotalValuationText = Localization.GetFormattedString(
            "Common_AmountDa",
            ReportText.Money(_totalValuationCts));
        BelowThresholdText = ReportRowFormat.Count(stock.BelowThresholdCount);
        HasBelowThreshold = stock.BelowThresholdCount > 0;

        // IsEmpty is computed from Rows, so an empty fallback payload also marks the report as
        // empty.
        IsEmpty = Rows.Count == 0;

        // With 25 rows the chart gets 10 columns, labelled with the first 10 names; with 3 rows it
        // gets 3 columns.
        var chartRows = Rows.Take(ChartItemCount).ToList();
        List<double> outs = [];
        outs.AddRange(chartRows.Select(r => r.OutQuantity));
        Series = [ReportCharts.Columns([.. outs], Localization.GetString("Reports_Rpt10_ColOut"), ReportCharts.ColorAt(4))];
        List<string> names = [];
        names.AddRange(chartRows.Select(r => r.Name));
        Axes = [ReportCharts.LabelAxis([.. names])];
    }

    /// <inheritdoc />
    protected override ReportDocumentDto Compose()
    {
        List<string> headers =
        [
            Localization.GetString("Reports_Rpt10_ColItem"),
            Localization.GetString("Reports_Rpt10_ColUnit"),
            Localization.GetString("Reports_Rpt10_ColIn"),
            Localization.GetString("Reports_Rpt10_ColOut"),
            Localization.GetString("Reports_Rpt10_ColCurrent"),
            Localization.GetString("Reports_Rpt10_ColThreshold"),
            Localization.GetString("Reports_Rpt10_ColValuation"),
        ];

        // Each row yields seven cells in header order, and the second argument is true for the
        // five quantity and valuation columns.
        List<IReadOnlyList<ReportCellDto>> cells = [.. Rows.Select(r =>
            (IReadOnlyList<ReportCellDto>)
            [
                new ReportCellDto(r.Name, false),
                new ReportCellDto(r.Unit, false),
                new ReportCellDto(r.InText, true),
                new ReportCellDto(r.OutText, true),
                new ReportCellDto(r.CurrentText, true),
                new ReportCellDto(r.ThresholdText, true),
                new ReportCellDto(r.ValuationText, true, r.ValuationValue),
            ])];

        // Only the first and last cells hold values; the five blanks keep the totals row as wide
        // as the seven headers.
        List<ReportCellDto> totals =
        [
            new ReportCellDto(Localization.GetString("Reports_Total"), false),
            new ReportCellDto(string.Empty, false),
            new ReportCellDto(string.Empty, false),
            new ReportCellDto(string.Empty, false),
            new ReportCellDto(string.Empty, false),
            new ReportCellDto(string.Empty, false),
            new ReportCellDto(ReportText.Money(_totalValuationCts), true, ReportText.MoneyValue(_totalValuationCts)),
        ];

        // Page orientation is chosen from the column count, here seven.
        return new ReportDocumentDto(
            DisplayCode,
            Title,
            PeriodLabel,
            LoadedFrom,
            LoadedTo,
            [.. ActiveFilterLabels()],
            headers,
            cells,
            totals,
            Today,
            ReportLayout.IsLandscapeFor(headers.Count));
    }

    private IEnumerable<string> ActiveFilterLabels()
    {
        // A label is produced only when an item is selected and still found in Items; otherwise
        // the document lists no active filters.
        if (SelectedItemId is { } id
            && Items.FirstOrDefault(i => i.Id == id) is { } item)
        {
            yield return Localization.GetFormattedString("Reports_Filter_StockItem", item.Label);
        }
    }
}
