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
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Отчёт ЛАБОРАТОРИИ (09) — движение заказ-нарядов в лаборатории за
/// период: отправка, обещанный срок, получение, задержка, просрочка и
/// стоимость; фильтры «Лаборатория» и «Статус», распределение по
/// лабораториям и сводные метрики: средняя задержка и доля просроченных
/// заказ-нарядов.
/// </summary>
/// <remarks>
/// <b>Справочник лабораторий</b> — <see cref="IWorkOrdersApiClient.GetLaboratoriesAsync"/>:
/// грузится один раз при первой загрузке (<see cref="LoadReferencesAsync"/>),
/// выбранная лаборатория <b>переживает</b> пересборку списка при смене языка
/// (<c>null</c> — «Все лаборатории»).
/// </remarks>
public sealed partial class LabActivityReportViewModel : ReportViewModelBase
{
    private readonly IWorkOrdersApiClient _workOrders;

    /// <summary>
    /// Справочник лабораторий загружен: сервер опрашивается один раз.
    /// Флаг, а не проверка коллекции — список МОЖЕТ БЫТЬ пустым, и проверка
    /// «ещё не загружено» спрашивала бы сервер заново.
    /// </summary>
    private bool _laboratoriesLoaded;

    /// <summary>Справочник лабораторий, полученный с сервера.</summary>
    private IReadOnlyList<LaboratoryDto> _laboratoryList = System.Array.Empty<LaboratoryDto>();

    /// <summary>
    /// Сводная стоимость периода (копейки) — для строки итога выгрузки.
    /// </summary>
    private long _totalCostCts;

    /// <summary>Строки таблицы — движение заказ-нарядов.</summary>
    [ObservableProperty]
    public partial ObservableCollection<LabActivityRow> Rows { get; set; } =
        new();

    /// <summary>Распределение заказ-нарядов по лабораториям.</summary>
    [ObservableProperty]
    public partial ObservableCollection<ReportShare> ByLaboratory { get; set; } =
        new();

    /// <summary>Лаборатории для фильтра «Лаборатория» (первая запись — «Все»).</summary>
    [ObservableProperty]
    public partial ObservableCollection<ReportFilterOption> Laboratories { get; set; } =
        new();

    /// <summary>Статусы для фильтра «Статус» (первая запись — «Все»).</summary>
    [ObservableProperty]
    public partial ObservableCollection<ReportFilterOption> Statuses { get; set; } =
        new();

    /// <summary>Идентификатор выбранной в списке лаборатории; <c>null</c> — «Все лаборатории».</summary>
    [ObservableProperty]
    public partial int? SelectedLaboratoryId { get; set; }

    /// <summary>Код выбранного статуса; <c>null</c> — «Все статусы».</summary>
    [ObservableProperty]
    public partial int? SelectedStatusId { get; set; }

    /// <summary>Сводная стоимость периода.</summary>
    [ObservableProperty]
    public partial string TotalCostText { get; set; } = string.Empty;

    /// <summary>Средняя задержка по строкам с известной задержкой, дней.</summary>
    [ObservableProperty]
    public partial string AverageDelayText { get; set; } = string.Empty;

    /// <summary>Доля просроченных заказ-нарядов.</summary>
    [ObservableProperty]
    public partial string OverdueRateText { get; set; } = string.Empty;

    /// <summary>Есть ли просроченные заказ-наряды.</summary>
    [ObservableProperty]
    public partial bool HasOverdue { get; set; }

    /// <summary>Серии графика «Стоимость по лабораториям» — столбцы.</summary>
    [ObservableProperty]
    public partial IEnumerable<ISeries> Series { get; set; } = System.Array.Empty<ISeries>();

    /// <summary>Категориальная ось графика — наименования лабораторий.</summary>
    [ObservableProperty]
    public partial IEnumerable<Axis> Axes { get; set; } = System.Array.Empty<Axis>();

    /// <summary>Числовая (вертикальная) ось графика.</summary>
    [ObservableProperty]
    public partial IEnumerable<Axis> ValueAxes { get; set; } =
        new[] { ReportCharts.ValueAxis() };

    public LabActivityReportViewModel(
        IReportsApiClient reports,
        IWorkOrdersApiClient workOrders,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.LabActivity, reports, localization, clock, messenger)
    {
        _workOrders = workOrders ?? throw new System.ArgumentNullException(nameof(workOrders));
        // Status options come from the enum and need no server call, so they are built at once.
        // Laboratories wait for LoadReferencesAsync.
        BuildStatusOptions();
    }

    /// <inheritdoc />
    protected override async Task LoadReferencesAsync()
    {
        if (_laboratoriesLoaded)
        {
            return;
        }

        try
        {
            _laboratoryList = await _workOrders.GetLaboratoriesAsync(true).ConfigureAwait(true);
            // The flag is set only after the call succeeds. A failed request leaves it false, so
            // the next load retries.
            _laboratoriesLoaded = true;
            BuildLaboratoryOptions();
        }
        catch (ApiException e)
        {
            // The error is shown, not rethrown. The laboratory options stay as they were, which
            // before the first success is just the "all" entry.
            ErrorMessage = ReportText.ResolveError(Localization, e);
        }
    }

    /// <summary>
    /// Собирает опции фильтра «Лаборатория» из справочника: первая опция —
    /// «Все лаборатории» (<c>null</c>). Выбранный идентификатор переживает
    /// пересборку списка (подпись «Все» перестраивается при смене языка).
    /// Имена лабораторий не локализуются: наименование справочника
    /// универсальное.
    /// </summary>
    private void BuildLaboratoryOptions()
    {
        // The selection is captured before Laboratories is replaced and restored after, so a
        // selection reset while the list is swapped does not stick.
        int? previous = SelectedLaboratoryId;
        var options = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllLaboratories")),
        };
        foreach (var laboratory in _laboratoryList)
        {
            options.Add(new ReportFilterOption(laboratory.Id, laboratory.Name));
        }

        Laboratories = options;
        // An id that is no longer in the list is still restored and still sent in the query.
        // ActiveFilterLabels then finds no option for it.
        SelectedLaboratoryId = previous;
    }

    /// <inheritdoc />
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) =>
        // Отчёт — фиксированная аналитическая выборка, платежных и
        // договорных фильтров нет.
        new(fromDate, toDate,
            LaboratoryId: SelectedLaboratoryId,
            WorkOrderStatus: (WorkOrderStatus?)SelectedStatusId);

    /// <inheritdoc />
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without a lab section becomes an empty report, so the previous period's rows
        // and chart are cleared.
        LabActivityReportDto lab = payload.LabActivity
            ?? new LabActivityReportDto(
                System.Array.Empty<LabActivityRowDto>(),
                System.Array.Empty<ReportBreakdownDto>(), System.Array.Empty<ReportBreakdownDto>(), 0);
        _totalCostCts = lab.TotalCostCts;

        Rows = new ObservableCollection<LabActivityRow>(
            lab.Rows.Select(r => new LabActivityRow(
                r.Number,
                r.PatientName,
                r.LaboratoryName,
                r.WorkType,
                Localization.GetEnumLabel($"WorkOrderStatus_{r.Status}"),
                ReportRowFormat.Or(r.SentAt),
                ReportText.Date(r.PromisedDate),
                ReportRowFormat.Or(r.ReceivedAt),
                ReportRowFormat.Or(r.DelayDays),
                r.DelayDays,
                r.DaysOverdue > 0 ? ReportRowFormat.Count(r.DaysOverdue) : "—",
                r.DaysOverdue > 0,
                ReportText.Money(r.CostCts),
                ReportText.MoneyValue(r.CostCts))));

        ByLaboratory = new ObservableCollection<ReportShare>(
            lab.ByLaboratory.Select((l, i) => new ReportShare(
                l.Label,
                ReportText.Money(l.AmountCts),
                l.AmountCts,
                l.LineCount,
                ReportCharts.ColorAt(i))));

        TotalCostText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_totalCostCts));

        // Сводные метрики — по строкам с известной задержкой.
        var completed = Rows.Where(r => r.DelayDays is not null).ToList();
        // Math.Round rounds half to even by default, so delays of 2 and 3 days (average 2.5) show
        // as 2, while 3 and 4 (3.5) show as 4.
        AverageDelayText = completed.Count == 0
            ? "—"
            : ReportRowFormat.Count((int)System.Math.Round(completed.Average(r => r.DelayDays!.Value)));

        int overdue = Rows.Count(r => r.IsOverdue);
        HasOverdue = overdue > 0;
        // Rows without a known delay still count here. For example, 3 overdue among 12 rows are
        // passed as 3 and 12.
        OverdueRateText = ReportRowFormat.Percent(overdue, Rows.Count);
        IsEmpty = Rows.Count == 0;

        // График — стоимость по лабораториям, столбцы; копейки -> ₽.
        var costDinars = new List<double>();
        // Cents become whole units for the value axis. For example, 123450 gives 1234.5.
        costDinars.AddRange(ByLaboratory.Select(l => l.AmountCts / 100.0));
        Series = new[]
        {
            ReportCharts.Columns(costDinars, Localization.GetString("Reports_Rpt09_ColCost"), ReportCharts.ColorAt(2)),
        };
        var laboratories = new List<string>();
        laboratories.AddRange(ByLaboratory.Select(l => l.Label));
        // The axis labels are taken in the same order as the costs, so column i sits under label
        // i.
        Axes = new[] { ReportCharts.LabelAxis(laboratories) };
    }

    /// <inheritdoc />
    protected override void OnLanguageChanged()
    {
        // Both lists are rebuilt from cached data with no server call. Before the references load,
        // the laboratory list holds only the "all" entry.
        BuildStatusOptions();
        BuildLaboratoryOptions();
    }

    private void BuildStatusOptions()
    {
        int? previous = SelectedStatusId;
        var options = new ObservableCollection<ReportFilterOption>
        {
            new(null, Localization.GetString("Reports_Filter_AllStatuses")),
        };
        // Every enum value is offered, so a newly added status appears in the filter without
        // further changes.
        foreach (WorkOrderStatus status in System.Enum.GetValues<WorkOrderStatus>())
        {
            options.Add(new ReportFilterOption(
                (int)status,
                Localization.GetEnumLabel($"WorkOrderStatus_{status}")));
        }

        Statuses = options;
        SelectedStatusId = previous;
    }

    /// <inheritdoc />
    protected override ReportDocumentDto Compose()
    {
        var headers = new List<string>
        {
            Localization.GetString("Reports_Rpt09_ColNumber"),
            Localization.GetString("Reports_Rpt09_ColPatient"),
            Localization.GetString("Reports_Rpt09_ColLaboratory"),
            Localization.GetString("Reports_Rpt09_ColWorkType"),
            Localization.GetString("Reports_Rpt09_ColSent"),
            Localization.GetString("Reports_Rpt09_ColPromised"),
            Localization.GetString("Reports_Rpt09_ColReceived"),
            Localization.GetString("Reports_Rpt09_ColDelay"),
            Localization.GetString("Reports_Rpt09_ColOverdue"),
            Localization.GetString("Reports_Rpt09_ColCost"),
        };

        // Числовой спутник ячейки — для настоящих чисел в выгрузке:
        // задержка дана ЧИСЛОМ ДНЕЙ, «—» у отсутствующей задержки —
        // пустая числовая ячейка.
        var rows = Rows.Select(r => (IReadOnlyList<ReportCellDto>)new[]
        {
            new ReportCellDto(r.Number),
            new ReportCellDto(r.PatientName),
            new ReportCellDto(r.LaboratoryName),
            new ReportCellDto(r.WorkType),
            new ReportCellDto(r.SentText),
            new ReportCellDto(r.PromisedText),
            new ReportCellDto(r.ReceivedText),
            new ReportCellDto(r.DelayText, true, r.DelayDays),
            new ReportCellDto(r.OverdueText, true),
            new ReportCellDto(r.CostText, true, r.CostValue),
        }).ToList();

        // The footer is pre-filled with empty cells to match the header count. The label goes in
        // the first cell and the cost in the last, so Cost must stay the last column.
        var total = new List<ReportCellDto>(new ReportCellDto[headers.Count]);
        for (int i = 0; i < headers.Count; i++)
        {
            total[i] = new ReportCellDto(string.Empty);
        }

        total[0] = new ReportCellDto(Localization.GetString("Reports_Total"));
        total[^1] = new ReportCellDto(ReportText.Money(_totalCostCts), true, ReportText.MoneyValue(_totalCostCts));

        // Фильтры и период — в заголовок выгрузки.
        return new ReportDocumentDto(
            DisplayCode,
            Title,
            PeriodLabel,
            LoadedFrom,
            LoadedTo,
            new List<string>(ActiveFilterLabels()),
            headers,
            rows,
            total,
            Today,
            ReportLayout.IsLandscapeFor(headers.Count));
    }

    /// <summary>
    /// Подписи <b>активных</b> фильтров отчёта — заголовок выгрузки.
    /// </summary>
    private IEnumerable<string> ActiveFilterLabels()
    {
        if (SelectedLaboratoryId is { } laboratoryId
            && Laboratories.FirstOrDefault(l => l.Id == laboratoryId) is { } laboratory)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Laboratory", laboratory.Label);
        }

        if (SelectedStatusId is { } statusId
            && Statuses.FirstOrDefault(s => s.Id == statusId) is { } status)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Status", status.Label);
        }
    }
}
