/*
 * Turns an act-mix report payload into table rows, totals text, a category donut and a
 * demographics bar, then builds an exportable document from the same rows. It overrides hooks of
 * ReportViewModelBase. BuildQuery turns the selected category into a query filter, Apply fills the
 * bound properties from the payload, and Compose reads those rows back into a document. Apply also
 * stores the raw totals in two fields that Compose reuses. SelectedCategoryId is shared by the
 * query, the filter options and the filter labels on exports.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Act-mix report (<c>RPT-05</c>): one row per <see cref="ActCategory"/> (count, share of the total count, and total billed),
/// with a category filter; above the table a category donut of count share and a demographics bar (male · female · child).
/// Both the table and the charts come from the same payload.
/// </summary>
public sealed partial class ActMixReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Raw totals are kept here so Compose can write numeric values into the totals row. Only Apply
    /// sets them.
    /// </summary>
    private int _totalCount;
    private long _totalBilledCts;

    [ObservableProperty]
    public partial ObservableCollection<ActMixRow> Rows { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<ReportFilterOption> Categories { get; set; } = [];

    /// <summary>
    /// Null means no category filter, which matches the "all" option. Any other value is the int
    /// form of an ActCategory.
    /// </summary>
    [ObservableProperty]
    public partial int? SelectedCategoryId { get; set; }

    [ObservableProperty]
    public partial string TotalCountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string TotalBilledText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MaleText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FemaleText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ChildText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SeenTotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SeenBreakdownText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IEnumerable<ISeries> CategorySeries { get; set; } = [];

    [ObservableProperty]
    public partial IEnumerable<ISeries> DemographicSeries { get; set; } = [];

    [ObservableProperty]
    public partial IEnumerable<Axis> DemographicAxes { get; set; } = [];

    [ObservableProperty]
    public partial IEnumerable<Axis> ValueAxes { get; set; } = [ReportCharts.ValueAxis()];

    public ActMixReportViewModel(
        IReportsApiClient reports,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.ActMix, reports, localization, clock, messenger)
    {
        // Filling the options here gives the filter list its entries before any payload arrives.
        BuildCategoryOptions();
    }

    /// <summary>Pre-selects the category filter (e.g. from the dashboard) before the next load.</summary>
    public void ApplyCategoryPreset(ActCategory category) => SelectedCategoryId = (int)category;

    /// <summary>
    /// A null selection becomes a null ActCategory, so the query is unfiltered. For example, a
    /// selection of 2 is sent as (ActCategory)2.
    /// </summary>
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) => new(
        fromDate,
        toDate,
        ActCategory: SelectedCategoryId is { } v ? (ActCategory)v : null);

    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without an ActMix section is treated as an empty report: no rows and zero
        // counts and amounts, so IsEmpty becomes true.
        var report = payload.ActMix ?? new ActMixReportDto([], 0, 0L, 0, 0, 0);

        _totalCount = report.TotalCount;
        _totalBilledCts = report.TotalBilledCts;
        var rows = new ObservableCollection<ActMixRow>();
        // The index picks a palette colour per row, so row i in the table and slice i of the donut
        // share the same colour.
        foreach (var (r, index) in report.Rows.Select((value, i) => (value, i)))
        {
            // Each row's share is its count measured against report.TotalCount, not against the
            // sum of the listed rows.
            rows.Add(new ActMixRow(
                Localization.GetEnumLabel("ActCategory_" + r.Category),
                ReportRowFormat.Count(r.Count),
                r.Count,
                ReportRowFormat.Percent(r.Count, report.TotalCount),
                ReportText.Money(r.BilledCts),
                ReportText.MoneyValue(r.BilledCts),
                ReportCharts.ColorAt(index)));
        }

        // The collection is replaced as a whole rather than edited in place, so the view sees a
        // single property change.
        Rows = rows;
        TotalCountText = ReportRowFormat.Count(_totalCount);
        TotalBilledText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_totalBilledCts));
        MaleText = ReportRowFormat.Count(report.MaleCount);
        FemaleText = ReportRowFormat.Count(report.FemaleCount);
        ChildText = ReportRowFormat.Count(report.ChildCount);
        // The seen total is the sum of the three demographic counts, for example 40 + 50 + 10 =
        // 100. It is computed separately from TotalCount.
        SeenTotalText = ReportRowFormat.Count(report.MaleCount + report.FemaleCount + report.ChildCount);
        SeenBreakdownText = $"{MaleText} / {FemaleText} / {ChildText}";
        // Emptiness depends only on TotalCount. The demographic counts play no part in it.
        IsEmpty = report.TotalCount == 0;

        var categorySeries = new List<ISeries>();
        // Slices are built from Rows after it is assigned, so the donut uses the same counts,
        // labels and colours as the table.
        categorySeries.AddRange(Rows.Select(r => ReportCharts.Slice(r.Count, r.CategoryLabel, r.ColorHex)));
        CategorySeries = categorySeries;
        // The single column series holds the values in the order male, female, child. The label
        // axis below lists its labels in the same order, so both must change together.
        DemographicSeries =
        [
            ReportCharts.Columns(
                [report.MaleCount, report.FemaleCount, report.ChildCount],
                Localization.GetString("Reports_Rpt05_Demographics"),
                ReportCharts.ColorAt(0)),
        ];
        DemographicAxes =
        [
            ReportCharts.LabelAxis(
                [Localization.GetEnumLabel("Demographic_Male"), Localization.GetEnumLabel("Demographic_Female"), Localization.GetEnumLabel("Demographic_Child")]),
        ];
    }

    protected override void OnLanguageChanged() => BuildCategoryOptions();

    private void BuildCategoryOptions()
    {
        // The selection is saved and reassigned after Categories is replaced, so the filter
        // survives a rebuild, such as after a language change.
        var selected = SelectedCategoryId;
        // The first option has a null id and stands for all categories, matching a null
        // SelectedCategoryId.
        var options = new ObservableCollection<ReportFilterOption> { new(null, Localization.GetString("Reports_Filter_AllActCategories")) };
        foreach (var c in Enum.GetValues<ActCategory>())
        {
            // Labels use the same "ActCategory_" + name key as the rows in Apply, so the filter
            // and the table show the same text.
            options.Add(new ReportFilterOption((int)c, Localization.GetEnumLabel("ActCategory_" + c)));
        }

        Categories = options;
        SelectedCategoryId = selected;
    }

    protected override ReportDocumentDto Compose()
    {
        var columns = new List<string>
        {
            Localization.GetString("Reports_Rpt05_ColCategory"),
            Localization.GetString("Reports_Rpt05_ColCount"),
            Localization.GetString("Reports_Rpt05_ColShare"),
            Localization.GetString("Reports_Rpt05_ColBilled"),
        };

        // Each row has four cells in column order. The three numeric columns are flagged true, and
        // only count and billed carry a raw value, while share carries none.
        var rows = Rows
            .Select(r => (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
            {
                new(r.CategoryLabel, false, null),
                new(r.CountText, true, r.Count),
                new(r.ShareText, true, null),
                new(r.BilledText, true, r.BilledValue),
            })
            .ToList();
        // The totals row leaves the share cell blank, since the total of the shares is not
        // computed here.
        var totals = new List<ReportCellDto>
        {
            new(Localization.GetString("Reports_Total"), false, null),
            new(ReportRowFormat.Count(_totalCount), true, _totalCount),
            new(string.Empty, false, null),
            new(ReportText.Money(_totalBilledCts), true, ReportText.MoneyValue(_totalBilledCts)),
        };

        // The page orientation is chosen from the column count, which is four here.
        return new ReportDocumentDto(
            DisplayCode,
            Title,
            PeriodLabel,
            LoadedFrom,
            LoadedTo,
            [.. ActiveFilterLabels()],
            columns,
            rows,
            totals,
            Today,
            ReportLayout.IsLandscapeFor(columns.Count));
    }

    /// <summary>
    /// Yields at most one label, and only when the selected id matches an existing option.
    /// Otherwise the document lists no filters.
    /// </summary>
    private IEnumerable<string> ActiveFilterLabels()
    {
        if (SelectedCategoryId is { } id
            && Categories.FirstOrDefault(c => c.Id == id) is { } c)
        {
            yield return Localization.GetFormattedString("Reports_Filter_ActCategory", c.Label);
        }
    }
}
