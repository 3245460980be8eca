/*
 * Drives the no-show report screen. It fetches the practitioner directory once for the filter,
 * sends the chosen period, granularity and practitioner as the query, and turns each payload into
 * table rows, an overall no-show rate, a trend against the previous period and a line chart. Apply
 * stores four counters that BuildTrend and Compose read later, so both the trend and the printable
 * totals row reflect the most recently applied payload. Compose rebuilds the table and totals as a
 * document for printing or export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Отчёт No-show (Rpt-06) — посещаемость приёмов по врачу.
/// </summary>
public sealed partial class NoShowReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Used only to fetch the practitioner directory for the filter.
    /// </summary>
    private readonly IPatientsApiClient _patients;

    /// <summary>Строки отчёта.</summary>
    [ObservableProperty] private ObservableCollection<NoShowRow> rows = new();

    /// <summary>Врачи для фильтра.</summary>
    [ObservableProperty] private ObservableCollection<ReportFilterOption> practitioners = new();

    /// <summary>Выбранный врач (null — все врачи).</summary>
    [ObservableProperty] private int? selectedPractitionerId;

    /// <summary>Процент неявок от явок-или-неявок за период.</summary>
    [ObservableProperty] private string rateText = string.Empty;

    /// <summary>Изменение доли неявок к предыдущему равному периоду.</summary>
    [ObservableProperty] private string trendText = string.Empty;

    /// <summary>Доля выросла — неблагоприятно.</summary>
    [ObservableProperty] private bool isTrendAdverse;

    /// <summary>Серии графика.</summary>
    [ObservableProperty] private IEnumerable<ISeries> series = Array.Empty<ISeries>();

    /// <summary>Ось категорий.</summary>
    [ObservableProperty] private IEnumerable<Axis> axes = Array.Empty<Axis>();

    /// <summary>Ось значений.</summary>
    [ObservableProperty] private IEnumerable<Axis> valueAxes = new[] { ReportCharts.ValueAxis() };

    /// <summary>
    /// The cached directory and its flag ensure the practitioners are fetched only once. The flag
    /// is set only after a successful fetch, so a failed fetch is retried on the next load.
    /// </summary>
    private IReadOnlyList<PractitionerDto> _practitionerList = Array.Empty<PractitionerDto>();
    private bool _practitionersLoaded;

    /// <summary>
    /// Totals for the current and previous equal period, taken from the payload rather than summed
    /// from the rows.
    /// </summary>
    private int _honored;
    private int _noShow;
    private int _previousHonored;
    private int _previousNoShow;

    public NoShowReportViewModel(
        IReportsApiClient reports,
        IPatientsApiClient patients,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.NoShows, reports, localization, clock, messenger)
    {
        ArgumentNullException.ThrowIfNull(patients);
        _patients = patients;
    }

    /// <inheritdoc />
    protected override async Task LoadReferencesAsync()
    {
        // The directory is already cached, so there is no second request.
        if (_practitionersLoaded)
        {
            return;
        }

        try
        {
            var practitioners = await _patients.GetPractitionersAsync();
            _practitionerList = practitioners;
            _practitionersLoaded = true;
            BuildPractitionerOptions();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here. The directory and the flag stay as they were, so
            // the next call tries again.
            ErrorMessage = ReportText.ResolveError(Localization, ex);
        }
    }

    /// <summary>
    /// Перестраивает выпадающий список врачей: первая строка — «Все врачи», дальше врачи
    /// из справочника. Выбранный врач сохраняется.
    /// </summary>
    private void BuildPractitionerOptions()
    {
        // The selection is captured before Practitioners is replaced and written back afterwards,
        // so the chosen practitioner survives a rebuild, including one caused by a language
        // change.
        var selectedId = SelectedPractitionerId;
        var options = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllPractitioners")),
        };
        // Practitioners keep the directory's order after the "all" entry, whose null id stands for
        // no practitioner filter.
        foreach (var option in _practitionerList.Select(p => new ReportFilterOption(p.Id, p.FullName)))
        {
            options.Add(option);
        }

        Practitioners = options;
        SelectedPractitionerId = selectedId;
    }

    /// <inheritdoc />
    protected override void OnLanguageChanged() => BuildPractitionerOptions();

    /// <inheritdoc />
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) => new()
    {
        From = fromDate,
        To = toDate,
        Granularity = SelectedGranularity,
        PractitionerId = SelectedPractitionerId,
    };

    /// <inheritdoc />
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // A payload without a no-show section is treated as an empty report with all counts zero.
        // The rate is then formatted from 0 of 0, and the trend shows a dash.
        var data = payload.NoShow ?? new NoShowReportDto(Array.Empty<NoShowRowDto>(), 0, 0, 0, 0);

        _honored = data.HonoredCount;
        _noShow = data.NoShowCount;
        _previousHonored = data.PreviousHonoredCount;
        _previousNoShow = data.PreviousNoShowCount;

        // Each row's rate uses honored plus no-show as its base. Cancelled appointments are shown
        // but take no part in any rate.
        Rows = new ObservableCollection<NoShowRow>(data.Rows.Select(r => new NoShowRow(
            r.PractitionerName,
            ReportPeriod.FormatBucket(r.From, SelectedGranularity),
            ReportRowFormat.Count(r.HonoredCount),
            r.HonoredCount,
            ReportRowFormat.Count(r.NoShowCount),
            r.NoShowCount,
            ReportRowFormat.Count(r.CancelledCount),
            ReportRowFormat.Percent(r.NoShowCount, r.HonoredCount + r.NoShowCount))));

        RateText = ReportRowFormat.Percent(_noShow, _honored + _noShow);
        BuildTrend();

        // Emptiness depends on the rows only, not on the summary counts.
        IsEmpty = data.Rows.Count == 0;
        BuildSeries();
    }

    /// <summary>Дельта доли неявок к предыдущему периоду — в процентных пунктах.</summary>
    private void BuildTrend()
    {
        var total = _honored + _noShow;
        var previousTotal = _previousHonored + _previousNoShow;
        // If either period has no honored or no-show appointments, there is nothing to compare, so
        // a dash is shown and the trend is not marked adverse.
        if (total == 0 || previousTotal == 0)
        {
            TrendText = "—";
            IsTrendAdverse = false;
            return;
        }

        // Each share is truncated by integer division before subtracting. For example, 3 of 20
        // gives 15 and a previous 5 of 25 gives 20, so the delta is -5, shown as "-5 pts" and not
        // adverse.
        var deltaPoints = (_noShow * 100 / total) - (_previousNoShow * 100 / previousTotal);
        IsTrendAdverse = deltaPoints > 0;
        // Only positive deltas get an explicit plus. Negative ones carry their sign from ToString,
        // and zero is shown as "0 pts".
        TrendText = (deltaPoints > 0 ? "+" : string.Empty)
            + deltaPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pts";
    }

    /// <summary>Линия доли неявок по периодам (врач в легенду не выносится).</summary>
    private void BuildSeries()
    {
        // Rows of different practitioners with the same period label are merged into one point.
        // Points follow the order in which labels first appear in Rows.
        var points = Rows
            .GroupBy(r => r.PeriodLabel)
            .Select(g => new
            {
                Label = g.Key,
                Honored = g.Sum(r => r.Honored),
                NoShow = g.Sum(r => r.NoShow),
            })
            .ToList();

        // Unlike the trend, the chart uses fractional percentages. A period with no honored or
        // no-show appointments plots as 0.
        var rates = points
            .Select(p => p.Honored + p.NoShow == 0 ? 0d : p.NoShow * 100d / (p.Honored + p.NoShow))
            .ToList();

        Series = new[] { ReportCharts.Line(rates, Localization.GetString("Reports_Rpt06_Rate"), ReportCharts.ColorAt(5)) };
        // Axis labels are taken from the same points list, so they line up with the rates.
        Axes = new[] { ReportCharts.LabelAxis(points.Select(p => p.Label).ToList()) };
    }

    /// <inheritdoc />
    protected override ReportDocumentDto Compose()
    {
        var columns = new List<string>
        {
            Localization.GetString("Reports_Rpt06_ColPractitioner"),
            Localization.GetString("Reports_Rpt06_ColPeriod"),
            Localization.GetString("Reports_Rpt06_ColHonored"),
            Localization.GetString("Reports_Rpt06_ColNoShow"),
            Localization.GetString("Reports_Rpt06_ColCancelled"),
            Localization.GetString("Reports_Rpt06_ColRate"),
        };

        // Only the honored and no-show cells carry raw values; the cancelled and rate cells carry
        // text only.
        var rows = Rows
            .Select(r => (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
            {
                new(r.PractitionerName),
                new(r.PeriodLabel),
                new(r.HonoredText, IsNumeric: true, Value: r.Honored),
                new(r.NoShowText, IsNumeric: true, Value: r.NoShow),
                new(r.CancelledText, IsNumeric: true),
                new(r.RateText, IsNumeric: true),
            })
            .ToList();

        // The period and cancelled totals are left blank. The rate repeats the overall RateText
        // computed in Apply.
        var totals = new List<ReportCellDto>
        {
            new(Localization.GetString("Reports_Total")),
            new(string.Empty),
            new(ReportRowFormat.Count(_honored), IsNumeric: true, Value: _honored),
            new(ReportRowFormat.Count(_noShow), IsNumeric: true, Value: _noShow),
            new(string.Empty),
            new(RateText, IsNumeric: true),
        };

        return new ReportDocumentDto(
            DisplayCode,
            Title,
            PeriodLabel,
            LoadedFrom,
            LoadedTo,
            ActiveFilterLabels().ToList(),
            columns,
            rows,
            totals,
            Today,
            ReportLayout.IsLandscapeFor(columns.Count));
    }

    /// <summary>Человекочитаемые подписи активных фильтров — в шапку печатной формы.</summary>
    private IEnumerable<string> ActiveFilterLabels()
    {
        // A practitioner label is emitted only when the selected id matches an entry in the
        // current options, so an id missing from the directory adds no label.
        if (SelectedPractitionerId is { } id
            && Practitioners.FirstOrDefault(p => p.Id == id) is { } practitioner)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Practitioner", practitioner.Label);
        }
    }
}
