/*
 * Drives the revenue report screen, where two tabs share one set of results. IsBilledTab decides
 * which query BuildQuery sends, which part of the payload Apply reads, and which table Compose
 * exports. A change of tab clears both filters and runs RefreshCommand again. Payment-method
 * options are built from the PaymentMethod enum and localized, while practitioner options are
 * fetched once through the patients API. Both option lists are rebuilt on a language change with
 * the selection kept. _totalCts holds the total from the most recent Apply, and the export totals
 * row reuses it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Rpt01 — Revenue. Two tabs over one screen:
/// <list type="bullet">
/// <item>Collected — where the money came in, by payment method.</item>
/// <item>Billed — what was executed, by practitioner and act.</item>
/// </list>
/// </summary>
public sealed partial class RevenueReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Used only by LoadReferencesAsync to fetch the practitioner list.
    /// </summary>
    private readonly IPatientsApiClient _patients;

    /// <summary>
    /// The fetched list is kept so OnLanguageChanged can rebuild the options without calling the
    /// API again.
    /// </summary>
    private IReadOnlyList<PractitionerDto> _practitionerList = [];
    private long _totalCts;   // the active tab's total, shown in the headline
    /// <summary>
    /// Set only after a successful fetch, so a failed load is tried again the next time
    /// LoadReferencesAsync runs.
    /// </summary>
    private bool _practitionersLoaded;

    /// <summary>Initializes a new instance of the <see cref="RevenueReportViewModel"/> class.</summary>
    public RevenueReportViewModel(
        IReportsApiClient reports,
        IPatientsApiClient patients,
        LocalizationService localization,
        IClock clock,
        CommunityToolkit.Mvvm.Messaging.IMessenger messenger)
        : base(Domain.Reports.ReportCode.Rpt01, reports, localization, clock, messenger)
    {
        ArgumentNullException.ThrowIfNull(patients);

        _patients = patients;

        // Collected narrows by method; Billed narrows by practitioner.
        ObservableCollection<ReportFilterOption> methodOptions = [new(null, localization.GetString("Reports_Filter_AllMethods"))];
        // The first option has a null Id, meaning no method filter. Each enum member becomes an
        // option whose Id is its int value and whose label key is "Payments_Method_" plus the
        // member name.
        foreach (ReportFilterOption method in Enum.GetValues<PaymentMethod>()
                     .Select(m => new ReportFilterOption(
                         (int)m,
                         localization.GetString("Payments_Method_" + m.ToString()))))
        {
            methodOptions.Add(method);
        }
        Methods = methodOptions;
    }

    // ------------------------------------------------------------------
    //  Tabs
    // ------------------------------------------------------------------

    /// <summary>Gets a value indicating whether the Collected tab is active (monetary inflow).</summary>
    public bool IsCollectedTab => !IsBilledTab;

    /// <summary>
    /// Both commands only flip IsBilledTab, and every side effect happens in OnIsBilledTabChanged.
    /// The generated setter raises the change only when the value differs, so pressing the active
    /// tab again does not refresh.
    /// </summary>
    [RelayCommand]
    private void ShowCollected() => IsBilledTab = false;

    [RelayCommand]
    private void ShowBilled() => IsBilledTab = true;

    // ------------------------------------------------------------------
    //  Results — Collected tab
    // ------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCollectedTab))]
    private bool isBilledTab;

    // A tab switch clears both filters and re-runs the query.
    partial void OnIsBilledTabChanged(bool value)
    {
        // A method filter means nothing on Billed and a practitioner filter means nothing on
        // Collected, so both are cleared before the new query is built.
        SelectedMethodId = null;
        SelectedPractitionerId = null;
        // The refresh is started without being awaited, so the property change returns at once.
        _ = RefreshCommand.ExecuteAsync(null);
    }

    [ObservableProperty]
    private ObservableCollection<CollectedRow> collectedRows = [];

    [ObservableProperty]
    private ObservableCollection<ReportShare> byMethod = [];

    [ObservableProperty]
    private ObservableCollection<ReportFilterOption> methods = [];

    /// <summary>
    /// Null means all methods, which matches the first option's null Id. A set value is cast back
    /// to PaymentMethod in BuildQuery.
    /// </summary>
    [ObservableProperty]
    private int? selectedMethodId;

    // ------------------------------------------------------------------
    //  Results — Billed tab
    // ------------------------------------------------------------------

    [ObservableProperty]
    private ObservableCollection<BilledRow> billedRows = [];

    [ObservableProperty]
    private ObservableCollection<ReportShare> byPractitioner = [];

    [ObservableProperty]
    private ObservableCollection<ReportFilterOption> practitioners = [];

    [ObservableProperty]
    private int? selectedPractitionerId;

    [ObservableProperty]
    private string totalText = string.Empty;

    // Charts. Starts empty; Apply() fills it once a query comes back.
    [ObservableProperty]
    private IEnumerable<ISeries> series = Array.Empty<ISeries>();

    [ObservableProperty]
    private IEnumerable<Axis> axes = Array.Empty<Axis>();

    /// <summary>
    /// Created once here; Apply replaces Series and Axes but never this value axis.
    /// </summary>
    [ObservableProperty]
    private IEnumerable<Axis> valueAxes = new[] { ReportCharts.ValueAxis() };

    // ------------------------------------------------------------------
    //  ReportViewModelBase
    // ------------------------------------------------------------------

    /// <inheritdoc />
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate)
    {
        // Each tab sends only its own filter: Collected sends PaymentMethod, and Billed sends
        // PractitionerId.
        if (!IsBilledTab)
        {
            return new ReportQueryDto(
                fromDate,
                toDate,
                Tab: ReportTab.Collected,
                PaymentMethod: SelectedMethodId is { } m ? (PaymentMethod)m : null);
        }

        return new ReportQueryDto(
            fromDate,
            toDate,
            Tab: ReportTab.Billed,
            PractitionerId: SelectedPractitionerId);
    }

    /// <inheritdoc />
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The section is chosen by the current tab. A missing section is replaced by an empty DTO,
        // so the screen clears and shows its empty state instead of failing.
        if (IsBilledTab)
        {
            ApplyBilled(payload.Billed ?? new BilledReportDto([], 0, []));
            return;
        }

        ApplyCollected(payload.Collected ?? new CollectedReportDto([], 0, [], []));
    }

    private void ApplyCollected(CollectedReportDto collected)
    {
        // Stored for the totals row that Document builds when the report is exported.
        _totalCts = collected.TotalCts;

        CollectedRows = new ObservableCollection<CollectedRow>(
            collected.Rows.Select(r => CollectedRow.From(r, Localization)));

        ByMethod = new ObservableCollection<ReportShare>(
            collected.ByMethod.Select((m, index) => new ReportShare(
                Localization.GetString("Payments_Method_" + ((PaymentMethod)m.Id).ToString()),
                ReportText.Money(m.AmountCts),
                m.AmountCts,
                m.LineCount,
                ReportCharts.ColorAt(index))));

        TotalText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_totalCts));
        // Emptiness is decided by the detail rows, not by the buckets or the shares.
        IsEmpty = collected.Rows.Count == 0;

        // Collections over time — one column per bucket.
        IReadOnlyList<ReportBucketDto> buckets = collected.ByBucket;
        List<double> values = new();
        // Cents become currency units for the chart, so 12345 cts plots as 123.45.
        values.AddRange(buckets.Select(b => (double)b.AmountCts / 100.0));

        Series = new[] { ReportCharts.Columns(values, Localization.GetString("Reports_Rpt01_Collected"), ReportCharts.ColorAt(0)) };

        List<string> labels = new();
        labels.AddRange(buckets.Select(BucketLabel));

        // The labels come from the same buckets in the same order, so each label sits under its
        // own column.
        Axes = new[] { ReportCharts.LabelAxis(labels) };
    }

    private void ApplyBilled(BilledReportDto billed)
    {
        _totalCts = billed.TotalCts;

        BilledRows = new ObservableCollection<BilledRow>(
            billed.Rows.Select(r => BilledRow.From(r, Localization)));

        ByPractitioner = new ObservableCollection<ReportShare>(
            billed.ByPractitioner.Select((p, index) => new ReportShare(
                p.Label,
                ReportText.Money(p.AmountCts),
                p.AmountCts,
                p.LineCount,
                ReportCharts.ColorAt(index))));

        TotalText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_totalCts));
        IsEmpty = billed.Rows.Count == 0;

        // Service volume by practitioner.
        List<double> values = new();
        // This reads the ByPractitioner collection just assigned, so the bars and labels follow
        // the order of the payload's share list.
        values.AddRange(ByPractitioner.Select(p => (double)p.AmountCts / 100.0));

        // Colour index 1 keeps the Billed series apart from the Collected series, which uses index
        // 0.
        Series = new[] { ReportCharts.Columns(values, Localization.GetString("Reports_Rpt01_Billed"), ReportCharts.ColorAt(1)) };

        List<string> labels = new();
        labels.AddRange(ByPractitioner.Select(p => p.Label));

        Axes = new[] { ReportCharts.LabelAxis(labels) };
    }

    /// <summary>
    /// A bucket of a single day is labelled "dd/MM". Any wider bucket is labelled by the month and
    /// year of its start.
    /// </summary>
    private static string BucketLabel(ReportBucketDto bucket) =>
        bucket.From == bucket.To
            ? bucket.From.ToString("dd/MM", CultureInfo.InvariantCulture)
            : bucket.From.ToString("MM/yyyy", CultureInfo.InvariantCulture);

    /// <inheritdoc />
    protected override async Task LoadReferencesAsync()
    {
        if (_practitionersLoaded)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) returns to the captured context before the bound option list is
            // replaced. No cancellation token is passed.
            _practitionerList = await _patients
                .GetPractitionersAsync(default)
                .ConfigureAwait(true);

            _practitionersLoaded = true;
            BuildPractitionerOptions();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. The flag stays false, so a later call fetches again.
            ErrorMessage = ReportText.ResolveError(Localization, ex);
        }
    }

    // The option list is rebuilt from the reference data. It carries the selected
    // value through, so a language switch doesn't wipe a filter the user set.
    private void BuildPractitionerOptions()
    {
        int? selected = SelectedPractitionerId;

        ObservableCollection<ReportFilterOption> options = [new(null, Localization.GetString("Reports_Filter_AllPractitioners"))];
        foreach (ReportFilterOption option in _practitionerList
                     .Select(p => new ReportFilterOption(p.Id, p.FullName)))
        {
            options.Add(option);
        }

        Practitioners = options;
        // The earlier id is written back even if the rebuilt list no longer contains it.
        SelectedPractitionerId = selected;
    }

    /// <inheritdoc />
    protected override void OnLanguageChanged()
    {
        // The option lists are localized up-front, so rebuild them and let the selections ride.
        BuildPractitionerOptions();

        // The method list is rebuilt the same way as in the constructor, now with the new
        // language's labels.
        int? method = SelectedMethodId;
        ObservableCollection<ReportFilterOption> methodOptions = [new(null, Localization.GetString("Reports_Filter_AllMethods"))];
        foreach (ReportFilterOption option in Enum.GetValues<PaymentMethod>()
                     .Select(m => new ReportFilterOption(
                         (int)m,
                         Localization.GetString("Payments_Method_" + m.ToString()))))
        {
            methodOptions.Add(option);
        }

        Methods = methodOptions;
        SelectedMethodId = method;
    }

    /// <inheritdoc />
    protected override ReportDocumentDto? Compose()
    {
        // The export follows the active tab, using whichever rows the last Apply filled.
        if (IsBilledTab)
        {
            return ComposeBilled();
        }

        return ComposeCollected();
    }

    private ReportDocumentDto ComposeCollected()
    {
        List<string> headers = [
            Localization.GetString("Reports_Rpt01_ColDate"),
            Localization.GetString("Reports_Rpt01_ColLabel"),
            Localization.GetString("Reports_Rpt01_ColPatient"),
            Localization.GetString("Reports_Rpt01_ColMethod"),
            Localization.GetString("Reports_Rpt01_ColAmount")];

        // Each row becomes five cells. The amount cell carries both its display text and its
        // numeric value, marked as numeric.
        List<IReadOnlyList<ReportCellDto>> rows = CollectedRows.Select(r =>
            (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
            {
                new(r.Date),
                new(r.Label),
                new(r.PatientName),
                new(r.MethodLabel),
                new(r.AmountText, IsNumeric: true, Value: r.AmountValue),
            }).ToList();

        // Index 4 is the amount column, the fifth header.
        return Document(headers, rows, CollectedRows.Sum(r => r.AmountValue), totalColumnIndex: 4);
    }

    private ReportDocumentDto ComposeBilled()
    {
        List<string> headers = [
            Localization.GetString("Reports_Rpt01_ColPractitioner"),
            Localization.GetString("Reports_Rpt01_ColCategory"),
            Localization.GetString("Reports_Rpt01_ColAct"),
            Localization.GetString("Reports_Rpt01_ColCount"),
            Localization.GetString("Reports_Rpt01_ColBilled")];

        List<IReadOnlyList<ReportCellDto>> rows = BilledRows.Select(r =>
            (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
            {
                new(r.PractitionerName),
                new(r.CategoryLabel),
                new(r.ActLabel),
                new(r.CountText, IsNumeric: true, Value: r.Count),
                new(r.BilledText, IsNumeric: true, Value: r.BilledValue),
            }).ToList();

        // Index 4 is the billed-amount column, and the count column keeps its own numeric value.
        return Document(headers, rows, BilledRows.Sum(r => r.BilledValue), totalColumnIndex: 4);
    }

    private ReportDocumentDto Document(
        List<string> headers,
        List<IReadOnlyList<ReportCellDto>> rows,
        decimal total,
        int totalColumnIndex)
    {
        // Totals row: the label in the first column, the total under totalColumnIndex.
        List<ReportCellDto> totals = [];
        // The totals row has one cell per header: the "total" label in column 0, the total under
        // totalColumnIndex, and empty text everywhere else.
        for (int i = 0; i < headers.Count; i++)
        {
            totals.Add(i == 0
                ? new ReportCellDto(Localization.GetString("Reports_Total"))
                : i == totalColumnIndex
                    ? new ReportCellDto(ReportText.Money(_totalCts), IsNumeric: true, Value: total)
                    : new ReportCellDto(string.Empty));
        }

        // The tab's name is appended to the title, so the two exports of this report can be told
        // apart.
        string sheet = Localization.GetString(IsBilledTab ? "Reports_Rpt01_Billed" : "Reports_Rpt01_Collected");

        return new ReportDocumentDto(
            DisplayCode,
            Title + " — " + sheet,
            PeriodLabel,
            LoadedFrom,
            LoadedTo,
            ActiveFilterLabels().ToList(),
            headers,
            rows,
            totals,
            Today,
            IsLandscape: ReportLayout.IsLandscapeFor(headers.Count));
    }

    private IEnumerable<string> ActiveFilterLabels()
    {
        // Only the filter that belongs to the active tab is listed. Its label is looked up in the
        // current options, so an id missing from the list adds no line.
        if (!IsBilledTab && SelectedMethodId is { } methodId &&
            Methods.FirstOrDefault(m => m.Id == methodId) is { } method)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Method", method.Label);
        }

        if (IsBilledTab && SelectedPractitionerId is { } practitionerId &&
            Practitioners.FirstOrDefault(p => p.Id == practitionerId) is { } practitioner)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Practitioner", practitioner.Label);
        }
    }
}
