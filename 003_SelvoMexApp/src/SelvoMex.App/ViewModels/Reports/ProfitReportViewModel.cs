/*
 * Turns a server report payload into the profit screen and its export. Apply reads per-period
 * revenue and expense amounts, computes each period's profit and a running total into rows, and
 * formats the summary texts. It then rebuilds the chart series and axis labels. The server's
 * overall totals are kept in two fields, so Compose, which builds the export document, reflects
 * whatever the last Apply loaded. Amounts stay in integer minor units and are divided by 100 only
 * for chart values.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// «Отчёт по прибыли». Доходы против расходов по периодам выбранной
/// детализации, прибыль периода и накопленный итог. Итоги доходов и расходов
/// приходят с сервера; на клиенте — расчёт прибыли по периодам, форматирование
/// и графики.
/// </summary>
public sealed partial class ProfitReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Overall totals as sent by the server rather than summed from buckets, set by Apply and
    /// reused by Compose for the total row.
    /// </summary>
    private long _revenueCts;
    private long _expenseCts;

    [ObservableProperty]
    public partial ObservableCollection<ProfitRow> Rows { get; set; } = [];

    /// <summary>Признак отрицательного итога за период отчёта.</summary>
    [ObservableProperty]
    public partial bool IsLoss { get; set; }

    [ObservableProperty]
    public partial string RevenueText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ExpenseText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ProfitText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string AverageText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IEnumerable<ISeries> Series { get; set; } = [];

    [ObservableProperty]
    public partial IEnumerable<Axis> Axes { get; set; } = [];

    [ObservableProperty]
    public partial IEnumerable<Axis> ValueAxes { get; set; } = [ReportCharts.ValueAxis()];

    public ProfitReportViewModel(
        IReportsApiClient reports,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.Rpt03, reports, localization, clock, messenger)
    {
    }

    /// <summary>
    /// The query carries the date range and the currently selected granularity, which decides how
    /// the server splits the period into buckets.
    /// </summary>
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) =>
        new(From: fromDate, To: toDate, Granularity: SelectedGranularity);

    protected override void Apply(ReportPayloadDto payload)
    {
        // A missing Profit block is tolerated below, but a null payload itself is rejected.
        ArgumentNullException.ThrowIfNull(payload);

        // Без блока Profit показываем пустой отчёт.
        ProfitReportDto report = payload.Profit
            ?? new ProfitReportDto([], 0, 0);

        _revenueCts = report.RevenueCts;
        _expenseCts = report.ExpenseCts;

        // The running total follows bucket order, so it only reads as a cumulative figure when
        // buckets arrive chronologically. With revenues 500 and 300 and expenses 200 and 450,
        // profits are 300 and -150, cumulative is 300 then 150, and only the second row is marked
        // as a loss.
        long cumulative = 0;
        List<ProfitRow> built = new(report.Buckets.Count);
        foreach (ProfitBucketDto bucket in report.Buckets)
        {
            long profit = bucket.RevenueCts - bucket.ExpenseCts;
            cumulative += profit;
            built.Add(new ProfitRow(
                ReportPeriod.FormatBucket(bucket.From, SelectedGranularity),
                ReportText.Money(bucket.RevenueCts), ReportText.MoneyValue(bucket.RevenueCts),
                ReportText.Money(bucket.ExpenseCts), ReportText.MoneyValue(bucket.ExpenseCts),
                ReportText.Money(profit), ReportText.MoneyValue(profit),
                ReportText.Money(cumulative), ReportText.MoneyValue(cumulative),
                IsLoss: profit < 0));
        }

        // The collection is replaced as a whole rather than edited in place, so the property
        // setter raises one change notification for the table.
        Rows = new ObservableCollection<ProfitRow>(built);

        long totalProfit = _revenueCts - _expenseCts;
        RevenueText = Amount(_revenueCts);
        ExpenseText = Amount(_expenseCts);
        ProfitText = Amount(totalProfit);
        IsLoss = totalProfit < 0;
        // Average profit per period uses integer division and truncates toward zero: a total of
        // 1000 over 3 periods gives 333, and -1000 gives -333. The zero-count branch avoids a
        // division by zero when there are no buckets.
        AverageText = built.Count == 0 ? Amount(0) : Amount(totalProfit / built.Count);

        // The report counts as empty both when there are no buckets and when buckets exist but
        // both server totals are zero.
        IsEmpty = built.Count == 0 || (_revenueCts == 0 && _expenseCts == 0);
        BuildSeries(report.Buckets);
    }

    private string Amount(long centimes) =>
        Localization.GetFormattedString("Common_AmountDa", ReportText.Money(centimes));

    private void BuildSeries(IReadOnlyList<ProfitBucketDto> buckets)
    {
        // The series are two column series for revenue and expense and a line for per-period
        // profit. Values are converted to currency units as doubles, so 12345 becomes 123.45.
        Series =
        [
            ReportCharts.Columns(
                [.. buckets.Select(b => b.RevenueCts / 100.0)],
                Localization.GetString("Reports_Rpt03_ColRevenue"), ReportCharts.ColorAt(1)),
            ReportCharts.Columns(
                [.. buckets.Select(b => b.ExpenseCts / 100.0)],
                Localization.GetString("Reports_Rpt03_ColExpense"), ReportCharts.ColorAt(5)),
            ReportCharts.Line(
                [.. buckets.Select(b => (b.RevenueCts - b.ExpenseCts) / 100.0)],
                Localization.GetString("Reports_Rpt03_ColProfit"), ReportCharts.ColorAt(0)),
        ];
        // Axis labels use the same bucket formatting as the table rows, so each label lines up by
        // index with its column values.
        Axes = [ReportCharts.LabelAxis(
            [.. buckets.Select(b => ReportPeriod.FormatBucket(b.From, SelectedGranularity))])];
    }

    protected override ReportDocumentDto Compose()
    {
        List<string> headers =
        [
            Localization.GetString("Reports_Rpt03_ColPeriod"),
            Localization.GetString("Reports_Rpt03_ColRevenue"),
            Localization.GetString("Reports_Rpt03_ColExpense"),
            Localization.GetString("Reports_Rpt03_ColProfit"),
            Localization.GetString("Reports_Rpt03_ColCumulative"),
        ];

        // Each export row reuses the texts and numeric values already stored on the displayed
        // rows, so the export matches the screen.
        List<IReadOnlyList<ReportCellDto>> table =
        [
            .. Rows.Select(r => (IReadOnlyList<ReportCellDto>)
            [
                new ReportCellDto(r.PeriodLabel, IsNumeric: false),
                new ReportCellDto(r.RevenueText, IsNumeric: true, Value: r.RevenueValue),
                new ReportCellDto(r.ExpenseText, IsNumeric: true, Value: r.ExpenseValue),
                new ReportCellDto(r.ProfitText, IsNumeric: true, Value: r.ProfitValue),
                new ReportCellDto(r.CumulativeText, IsNumeric: true, Value: r.CumulativeValue),
            ]),
        ];

        long totalProfit = _revenueCts - _expenseCts;
        // The total row has five cells to match the five headers. The cumulative cell is left
        // blank because the overall profit already sits in the profit column.
        IReadOnlyList<ReportCellDto> total =
        [
            new ReportCellDto(Localization.GetString("Reports_Total"), IsNumeric: false),
            new ReportCellDto(ReportText.Money(_revenueCts), IsNumeric: true,
                Value: ReportText.MoneyValue(_revenueCts)),
            new ReportCellDto(ReportText.Money(_expenseCts), IsNumeric: true,
                Value: ReportText.MoneyValue(_expenseCts)),
            new ReportCellDto(ReportText.Money(totalProfit), IsNumeric: true,
                Value: ReportText.MoneyValue(totalProfit)),
            new ReportCellDto(string.Empty, IsNumeric: false),
        ];

        // The filter label resolves the granularity name through a key built from the enum value,
        // and page orientation is chosen from the column count.
        return new ReportDocumentDto(
            ReportCode: DisplayCode,
            Title: Title,
            PeriodLabel: PeriodLabel,
            PeriodFrom: LoadedFrom,
            PeriodTo: LoadedTo,
            FilterLabels: new[] { Localization.GetFormattedString(
                "Reports_Filter_Granularity",
                Localization.GetString($"Reports_Granularity_{SelectedGranularity}")) },
            ColumnHeaders: headers,
            Rows: table,
            TotalCells: total,
            IssuedOn: Today,
            IsLandscape: ReportLayout.IsLandscapeFor(headers.Count));
    }
}
