/*
 * Drives the receivables report: it turns the age-bucket and minimum-balance filters into a server
 * query, shows the returned rows, bucket breakdown and column chart, and sends SMS debt reminders
 * for the rows the user has checked. BuildQuery reads the filter properties. Apply replaces every
 * displayed collection and text from a payload and stores the server total in _totalCts. Compose
 * later reads that total and the current Rows to build the export document. The bucket selector is
 * built in the constructor and rebuilt when the language changes, and its current choice is kept
 * each time.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.Logging;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// RPT-08 — la liste clickable des impayés, par tranche d'ancienneté, et la
/// relance groupée via le canal SMS existant (FIN-15).
/// </summary>
/// <remarks>
/// Le solde et les tranches viennent du serveur ; le poste ne les recalcule
/// jamais. La relance ne porte que sur les lignes que le serveur a renvoyées.
/// </remarks>
public sealed partial class ReceivablesReportViewModel : ReportViewModelBase
{
    /// <summary>
    /// Used only by SendRemindersAsync to queue the SMS reminders.
    /// </summary>
    private readonly ISmsApiClient _sms;
    private readonly ILogger<ReceivablesReportViewModel> _logger;
    /// <summary>
    /// Server-supplied total in centimes, written by Apply and read by Compose for the export total
    /// row; it stays zero until a payload has been applied.
    /// </summary>
    private long _totalCts;

    // --- Filtres (envoyés au serveur avec la requête) ---------------------------

    /// <remarks>
    /// Le filtre serveur <c>DebtAgeBucket</c> est monovalué ; ce sélecteur ne
    /// propose que les valeurs de l'enum.
    /// </remarks>
    [ObservableProperty] private int? selectedBucketId;

    /// <summary>Seuil en DA — converti en centimes à la collecte du filtre.</summary>
    [ObservableProperty] private decimal? minBalanceDa;

    /// <summary>Résultat de la dernière relance envoyée, en clair.</summary>
    [ObservableProperty] private string? reminderOutcome;

    /// <summary>
    /// La grille, telle que le serveur l'a livrée — le solde n'est jamais
    /// re-calculé côté poste.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ReceivableRow> rows = [];

    /// <summary>
    /// Les lignes cochées pour la relance (E13).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendRemindersCommand))]
    private ObservableCollection<ReceivableRow> selectedRows = [];

    [ObservableProperty] private ObservableCollection<ReportShare> byBucket = [];

    [ObservableProperty] private ObservableCollection<ReportFilterOption> buckets = [];

    [ObservableProperty] private string totalText = string.Empty;
    [ObservableProperty] private string debtorCountText = string.Empty;

    [ObservableProperty] private IEnumerable<ISeries> series = Array.Empty<ISeries>();
    [ObservableProperty] private IEnumerable<Axis> axes = Array.Empty<Axis>();
    /// <summary>
    /// Set once here; Apply replaces only Series and Axes.
    /// </summary>
    [ObservableProperty] private IEnumerable<Axis> valueAxes = [ReportCharts.ValueAxis()];

    public ReceivablesReportViewModel(
        IReportsApiClient reports,
        ISmsApiClient sms,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<ReceivablesReportViewModel> logger)
        : base(ReportCode.Receivables, reports, localization, clock, messenger)
    {
        // The SMS client is checked before it is stored.
        ArgumentNullException.ThrowIfNull(sms);

        _sms = sms;
        _logger = logger;

        // Fills the selector at construction, so the filter has options before any report is
        // loaded.
        BuildBucketOptions();
    }

    /// <summary>
    /// Demande l'ouverture du dossier du patient.
    /// </summary>
    public event EventHandler<int>? PatientRequested;

    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate)
    {
        // A null filter sends no minimum; otherwise the dinar amount is scaled to centimes, and
        // the long cast drops any fraction toward zero.
        var minBalanceCts = MinBalanceDa is { } da
            ? (long?)(long)(da * MoneyFormat.CentimesPerDinar)
            : null;

        // A null bucket id means all buckets; any other id is cast straight to DebtAgeBucket.
        return new ReportQueryDto(
            From: fromDate,
            To: toDate,
            AgeBucket: SelectedBucketId is { } bucket ? (DebtAgeBucket)bucket : null,
            MinBalanceCts: minBalanceCts);
    }

    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // A missing receivables section becomes an empty report, so the rest of the method runs
        // with zero rows and a zero total.
        var data = payload.Receivables
                   ?? new ReceivablesReportDto(Array.Empty<ReceivableRowDto>(), 0, Array.Empty<ReportBreakdownDto>());

        _totalCts = data.TotalCts;

        Rows = new ObservableCollection<ReceivableRow>(
            data.Rows.Select(r => ReceivableRow.From(r, Localization)));
        // The selection is reset because the old row objects are no longer in the grid, and
        // assigning it re-evaluates whether SendRemindersCommand can run.
        SelectedRows = new ObservableCollection<ReceivableRow>();

        // Each label key is built from the enum name of the bucket id, and the colour is chosen by
        // the bucket's position in the server list.
        ByBucket = new ObservableCollection<ReportShare>(data.ByBucket.Select((b, index) =>
            new ReportShare(
                Localization.GetString("Payments_Debtors_Bucket_" + ((DebtAgeBucket)b.Id)),
                ReportText.Money(b.AmountCts),
                b.AmountCts,
                b.LineCount,
                ReportCharts.ColorAt(index))));

        // The total shown is the server figure, not a sum over the rows.
        TotalText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_totalCts));
        DebtorCountText = Localization.GetFormattedString("Reports_Rpt08_DebtorCount", Rows.Count);
        IsEmpty = Rows.Count == 0;
        // Clears the message from an earlier reminder run so it is not shown against new data.
        ReminderOutcome = null;

        // Amounts are divided by 100.0 for plotting, so 250000 centimes becomes a 2500.0 column;
        // the one series always uses colour index 5.
        Series = [ReportCharts.Columns(
            ByBucket.Select(b => b.AmountCts / 100.0).ToList(),
            Localization.GetString("Reports_Rpt08_ColBalance"),
            ReportCharts.ColorAt(5))];
        // Labels come from the same ByBucket order as the values, so each column keeps its own
        // label.
        Axes = [ReportCharts.LabelAxis(ByBucket.Select(b => b.Label).ToList())];
    }

    protected override void OnLanguageChanged() => BuildBucketOptions();

    private void BuildBucketOptions()
    {
        // The choice is saved because replacing Buckets may clear a bound selection, and it is
        // written back once the new list is in place.
        var selected = SelectedBucketId;
        // The first option has a null id for all buckets, followed by one option per enum value in
        // declaration order.
        Buckets = new ObservableCollection<ReportFilterOption>(
            [new ReportFilterOption(null, Localization.GetString("Reports_Filter_AllBuckets")),
             ..Enum.GetValues<DebtAgeBucket>()
                 .Select(b => new ReportFilterOption(
                     (int)b,
                     Localization.GetString("Payments_Debtors_Bucket_" + b)))]);
        SelectedBucketId = selected;
    }

    // --- Ouvrir le dossier — partagé entre la grille en ligne et les cartes -----

    [RelayCommand]
    private void OpenPatient(ReceivableRow? row)
    {
        // A null row, as a command parameter may be, does nothing.
        if (row is not null)
        {
            PatientRequested?.Invoke(this, row.PatientId);
        }
    }

    // --- Relance groupée --------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanSendReminders))]
    private async Task SendRemindersAsync()
    {
        // Patient ids are taken from the checked rows; with none checked, the method returns
        // before any call or busy state.
        var ids = SelectedRows.Select(r => r.PatientId).ToList();
        if (ids.Count == 0)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Gets one outcome entry back per reminder request, and each entry tells whether it
            // was queued.
            var outcome = await _sms.QueueDebtRemindersAsync(ids);
            var queued = outcome.Count(o => o.IsQueued);
            // Refused is everything not queued: 5 outcomes with 3 queued give 2 refused and the
            // partial message.
            var refused = outcome.Count - queued;

            ReminderOutcome = refused == 0
                ? Localization.GetFormattedString("Reports_Rpt08_RemindersQueued", queued)
                : Localization.GetFormattedString("Reports_Rpt08_RemindersPartial", queued, refused);

            LogRemindersSent(queued, refused);
        }
        catch (ApiException ex)
        {
            ErrorMessage = ReportText.ResolveError(Localization, ex);
            LogRemindersFailed(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks only the count of checked rows; it is re-evaluated when SelectedRows is assigned.
    /// </summary>
    private bool CanSendReminders() => SelectedRows.Count > 0;

    // --- Export -----------------------------------------------------------------

    protected override ReportDocumentDto Compose()
    {
        // Six columns; every row and the total row below must follow this same order.
        var headers = new List<string>
        {
            Localization.GetString("Reports_Rpt08_ColPatient"),
            Localization.GetString("Reports_Rpt08_ColPhone"),
            Localization.GetString("Reports_Rpt08_ColBalance"),
            Localization.GetString("Reports_Rpt08_ColLastPayment"),
            Localization.GetString("Reports_Rpt08_ColAge"),
            Localization.GetString("Reports_Rpt08_ColBucket"),
        };

        // Balance and age cells carry numeric values next to their display text.
        var rows = Rows.Select(r => (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
        {
            new(r.FullName),
            new(r.Phone),
            new(r.BalanceText, IsNumeric: true, Value: r.BalanceValue),
            new(r.LastPaymentText),
            new(r.AgeText, IsNumeric: true, Value: r.AgeDays),
            new(r.BucketLabel),
        }).ToList();

        var totalRow = new List<ReportCellDto>
        {
            new(Localization.GetString("Reports_Total")),
            new(string.Empty),
            new(ReportText.Money(_totalCts), IsNumeric: true, Value: Rows.Sum(r => r.BalanceValue)),
            new(string.Empty),
            new(string.Empty),
            new(string.Empty),
        };

        // Orientation depends only on the column count.
        return new ReportDocumentDto(
            DisplayCode, Title, PeriodLabel, LoadedFrom, LoadedTo,
            [.. ActiveFilterLabels()],
            headers, rows, totalRow,
            Today,
            ReportLayout.IsLandscapeFor(headers.Count));
    }

    private IEnumerable<string> ActiveFilterLabels()
    {
        // A bucket id with no matching option adds no label.
        if (SelectedBucketId is { } bucketId
            && Buckets.FirstOrDefault(b => b.Id == bucketId) is { } bucket)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Bucket", bucket.Label);
        }

        if (MinBalanceDa is { } minDa)
        {
            // Converts the same way BuildQuery does, so the label shows the minimum the server
            // received.
            yield return Localization.GetFormattedString(
                "Reports_Filter_MinBalance",
                ReportText.Money((long)(minDa * MoneyFormat.CentimesPerDinar)));
        }
    }

    // --- Journalisation : identifiants techniques seulement ---------------------

    [LoggerMessage(EventId = 6404, Level = LogLevel.Information,
        Message = "Relance groupée depuis RPT-08 : {Queued} mise(s) en file, {Refused} refusée(s)")]
    private partial void LogRemindersSent(int queued, int refused);

    /// <summary>
    /// Records only the error code, in keeping with the technical-identifiers-only rule for this
    /// logging.
    /// </summary>
    [LoggerMessage(EventId = 6405, Level = LogLevel.Warning,
        Message = "Relance groupée depuis RPT-08 refusée ({ErrorCode})")]
    private partial void LogRemindersFailed(string? errorCode);
}
