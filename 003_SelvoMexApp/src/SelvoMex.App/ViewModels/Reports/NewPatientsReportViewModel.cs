/*
 * Turns a new-patients report payload into table rows, summary texts and a column chart, then
 * rebuilds the same figures as a printable document. BuildQuery sends the date range with the
 * selected granularity. Apply fills Rows, the total, average and delta texts, and the chart series
 * and axes. Compose reads the Rows and the stored total, so it reflects whatever the last Apply
 * produced.
 */
using System.Collections.ObjectModel;
using System.Globalization;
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

/// <summary>Cliniques · nouveaux patients: new registrations per period, cumulative (proposal 7 §6).</summary>
public sealed partial class NewPatientsReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Set by Apply from the payload. _total is read again by Compose for the footer cell.
    /// </summary>
    private int _total;
    private int _previousTotal;

    [ObservableProperty] public partial ObservableCollection<NewPatientsRow> Rows { get; set; } = [];
    [ObservableProperty] public partial string TotalText { get; set; } = string.Empty;
    [ObservableProperty] public partial string AverageText { get; set; } = string.Empty;
    [ObservableProperty] public partial string DeltaText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsDeltaNegative { get; set; }
    [ObservableProperty] public partial IEnumerable<ISeries> Series { get; set; } = Array.Empty<ISeries>();
    [ObservableProperty] public partial IEnumerable<Axis> Axes { get; set; } = Array.Empty<Axis>();
    [ObservableProperty] public partial IEnumerable<Axis> ValueAxes { get; set; } = new[] { ReportCharts.ValueAxis() };

    public NewPatientsReportViewModel(
        IReportsApiClient reports,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.NewPatients, reports, localization, clock, messenger)
    {
    }

    /// <summary>
    /// The granularity sets the bucket width on the server. Apply labels each bucket with
    /// SelectedGranularity as it stands when the payload arrives.
    /// </summary>
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) => new(
        From: fromDate,
        To: toDate,
        Granularity: SelectedGranularity);

    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without a new-patients section is treated as an empty report. That gives no
        // rows, an average of "—" and IsEmpty true.
        var report = payload.NewPatients
            ?? new NewPatientsReportDto(Array.Empty<NewPatientsBucketDto>(), 0, 0);

        _total = report.Total;
        _previousTotal = report.PreviousTotal;

        // Running sum over buckets in payload order. For example, bucket totals 3, 5 and 2 give
        // cumulative values 3, 8 and 10.
        var cumulative = 0;
        var rows = new List<NewPatientsRow>(report.Buckets.Count);
        foreach (var bucket in report.Buckets)
        {
            cumulative += bucket.Total;
            rows.Add(new NewPatientsRow(
                ReportPeriod.FormatBucket(bucket.From, SelectedGranularity),
                ReportRowFormat.Count(bucket.Total),
                bucket.Total,
                ReportRowFormat.Count(bucket.MaleCount),
                ReportRowFormat.Count(bucket.FemaleCount),
                ReportRowFormat.Count(bucket.ChildCount),
                ReportRowFormat.Count(cumulative),
                cumulative));
        }

        Rows = new ObservableCollection<NewPatientsRow>(rows);
        TotalText = ReportRowFormat.Count(_total);
        // The average is integer division of the reported total by the number of buckets, so it
        // truncates. For example, 10 over 3 buckets shows "3". The total comes from report.Total,
        // not from summing the buckets.
        AverageText = rows.Count == 0
            ? "—"
            : (_total / rows.Count).ToString(CultureInfo.InvariantCulture);

        // For example, 8 now against 12 before gives -4: negative flag on, text "-4". 5 against 3
        // gives "+2". Equal totals give "0" with no sign.
        var delta = _total - _previousTotal;
        IsDeltaNegative = delta < 0;
        DeltaText = (delta > 0 ? "+" : string.Empty) + delta.ToString(CultureInfo.InvariantCulture);
        // Emptiness follows the reported total, so buckets that all hold zero still count as
        // empty.
        IsEmpty = _total == 0;

        // The chart plots the raw bucket totals in the same order as Rows, and the label axis is
        // built the same way.
        Series = new ISeries[]
        {
            ReportCharts.Columns(
                [.. report.Buckets.Select(b => (double)b.Total)],
                Localization.GetString("Reports_Rpt04_ColNew"),
                ReportCharts.ColorAt(0)),
        };
        Axes = new[] { ReportCharts.LabelAxis([.. report.Buckets.Select(b => ReportPeriod.FormatBucket(b.From, SelectedGranularity))]) };
    }

    protected override ReportDocumentDto Compose()
    {
        var headers = new List<string>
        {
            Localization.GetString("Reports_Rpt04_ColPeriod"),
            Localization.GetString("Reports_Rpt04_ColNew"),
            Localization.GetString("Reports_Rpt04_ColMale"),
            Localization.GetString("Reports_Rpt04_ColFemale"),
            Localization.GetString("Reports_Rpt04_ColChild"),
            Localization.GetString("Reports_Rpt04_ColCumulative"),
        };

        // Only the new-patient and cumulative cells carry a numeric Value. The sex and child cells
        // keep only their formatted text.
        var rows = Rows.Select(r => (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
        {
            new(r.PeriodLabel, IsNumeric: false),
            new(r.TotalText, IsNumeric: true, Value: r.Total),
            new(r.MaleText, IsNumeric: true),
            new(r.FemaleText, IsNumeric: true),
            new(r.ChildText, IsNumeric: true),
            new(r.CumulativeText, IsNumeric: true, Value: r.Cumulative),
        }).ToList();

        // Six cells, one for each header. Only the first two are filled, and the rest are blank
        // placeholders so the columns line up.
        var footerRow = (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
        {
            new(Localization.GetString("Reports_Total")),
            new(ReportRowFormat.Count(_total), IsNumeric: true, Value: _total),
            new(string.Empty), new(string.Empty), new(string.Empty), new(string.Empty),
        };

        // Page orientation is chosen from the column count of the header list above.
        return new ReportDocumentDto(
            ReportCode: DisplayCode,
            Title: Title,
            PeriodLabel: PeriodLabel,
            PeriodFrom: LoadedFrom,
            PeriodTo: LoadedTo,
            FilterLabels: new[]
            {
                Localization.GetFormattedString("Reports_Filter_Granularity", Localization.GetString("Reports_Granularity_" + SelectedGranularity)),
            },
            ColumnHeaders: headers,
            Rows: rows,
            TotalCells: footerRow,
            IssuedOn: Today,
            IsLandscape: ReportLayout.IsLandscapeFor(headers.Count));
    }
}
