/*
 * Builds the data behind each report code and records report exports in the audit log.
 * GetReportAsync checks that the code exists in the catalog and that the caller's role may see it,
 * then resolves and validates the period. It then hands off to one Load method per code. Each
 * loader reads pre-aggregated rows through ReportsLedger (receivables go through the payment
 * service instead) and derives totals, breakdowns and time buckets in memory. It returns a
 * ReportPayloadDto with only its own section filled and every other section null.
 * RecordExportAsync repeats the same two checks, then writes and saves one AuditLog row; nothing
 * is cached between calls.
 */
using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Services.Payments;
using SelvoMex.Services.WorkOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Reports;

/// <inheritdoc cref="IReportService" />
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Stored as the EntityType and Action of each export audit row written by RecordExportAsync;
    /// the report's display code goes in EntityId.
    /// </summary>
    internal const string AuditEntityType = "Report";
    internal const string ExportAction = "Export";

    /// <summary>Largest period for which the trend chart is still drawn day by day.</summary>
    private const int DailyChartMaxDays = 62;
    /// <summary>
    /// Caps the ranked rows returned by LoadTopActsAsync; the overall billed and count totals in
    /// that report still cover every act, not just these.
    /// </summary>
    private const int TopActCount = 10;

    /// <summary>
    /// Passed to every ReportsLedger query and used for the export audit write; SaveChangesAsync on
    /// this context also flushes any other pending change it tracks.
    /// </summary>
    private readonly SelvoMexDbContext _db;
    /// <summary>
    /// Supplies Today for period defaults and overdue computation, and UtcNow for audit timestamps,
    /// so tests can pin both.
    /// </summary>
    private readonly IClock _clock;
    private readonly IPaymentService _payments;
    private readonly ILogger<ReportService> _logger;

    public ReportService(SelvoMexDbContext db, IClock clock, IPaymentService payments, ILogger<ReportService> logger)
    {
        _db = db;
        _clock = clock;
        _payments = payments;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order: unknown code gives NotFound, then a disallowed role gives
    /// Forbidden, then a bad period gives Invalid. No query runs until all three pass. A null query
    /// or context throws instead of returning a status.
    /// </summary>
    public async Task<ReportOperationResult<ReportPayloadDto>> GetReportAsync(
        ReportCode code, ReportQueryDto query, ReportActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(context);

        var definition = ReportCatalog.Find(code);
        if (definition is null)
        {
            return new ReportOperationResult<ReportPayloadDto>(ReportOperationStatus.NotFound, null);
        }

        // Existence is checked first, so an unknown code is reported as NotFound even for a role
        // that would otherwise be refused.
        if (!ReportCatalog.IsAllowed(code, context.Role))
        {
            return new ReportOperationResult<ReportPayloadDto>(ReportOperationStatus.Forbidden, null, ErrorCode: "ERR-M14-04");
        }

        var today = _clock.Today;
        // Reports without a period filter get today to today, and ones with it fall back to the
        // current month when either bound is missing. Validation then runs on whatever pair
        // results.
        var (from, to) = ResolvePeriod(definition, query, today);
        var periodError = ReportPeriod.Validate(from, to);
        if (periodError is not null)
        {
            return new ReportOperationResult<ReportPayloadDto>(ReportOperationStatus.Invalid, null, ErrorCode: periodError);
        }

        // Every code accepted by the catalog needs a case here. A catalogued code with no case
        // throws NotSupportedException rather than returning a status, so adding a report to the
        // catalog without a loader fails at request time.
        var payload = code switch
        {
            ReportCode.Revenue => await LoadRevenueAsync(from, to, query, cancellationToken),
            ReportCode.Expenses => await LoadExpensesAsync(from, to, query, cancellationToken),
            ReportCode.Profit => await LoadProfitAsync(from, to, query, cancellationToken),
            ReportCode.NewPatients => await LoadNewPatientsAsync(from, to, query, cancellationToken),
            ReportCode.ActMix => await LoadActMixAsync(from, to, query, cancellationToken),
            ReportCode.NoShows => await LoadNoShowAsync(from, to, query, cancellationToken),
            ReportCode.TopActs => await LoadTopActsAsync(from, to, query, cancellationToken),
            ReportCode.Receivables => await LoadReceivablesAsync(from, to, query, cancellationToken),
            ReportCode.LabActivity => await LoadLabActivityAsync(from, to, query, cancellationToken),
            ReportCode.StockUsage => await LoadStockUsageAsync(from, to, query, cancellationToken),
            _ => throw new NotSupportedException(string.Create(CultureInfo.InvariantCulture, $"Rapport {ReportCatalog.ToDisplayCode(code)} déclaré au catalogue mais non branché."))
        };

        return new ReportOperationResult<ReportPayloadDto>(ReportOperationStatus.Success, payload);
    }

    /// <summary>
    /// Only records that an export happened; the report itself is not rebuilt here. It returns the
    /// same NotFound and Forbidden results, in the same order, as GetReportAsync.
    /// </summary>
    public async Task<ReportOperationResult> RecordExportAsync(
        ReportCode code, ReportActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (ReportCatalog.Find(code) is null)
        {
            return new ReportOperationResult(ReportOperationStatus.NotFound);
        }

        if (!ReportCatalog.IsAllowed(code, context.Role))
        {
            return new ReportOperationResult(ReportOperationStatus.Forbidden, ErrorCode: "ERR-M14-04");
        }

        var displayCode = ReportCatalog.ToDisplayCode(code);
        // The display code, not the enum value, becomes the audit entity id, so audit rows match
        // what users see. The workstation id is stored in its string form.
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = AuditEntityType,
            EntityId = displayCode,
            Action = ExportAction,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow
        });
        // Saved before logging, so the information log is only written once the audit row is
        // persisted. A failing save propagates its exception and no success result is returned.
        await _db.SaveChangesAsync(cancellationToken);

        LogExported(displayCode, context.UserId);
        return new ReportOperationResult(ReportOperationStatus.Success);
    }

    /// <summary>
    /// Période demandée par le client, avec repli sur une période « aujourd'hui » pour les rapports
    /// qui s'appuient sur un état figé et n'acceptent pas de filtre de date.
    /// </summary>
    private static (DateOnly From, DateOnly To) ResolvePeriod(ReportDefinition definition, ReportQueryDto query, DateOnly today) =>
        definition.Filters.HasFlag(ReportFilterKind.Period)
            ? query.From is { } from && query.To is { } to
                ? (from, to)
                : ReportPeriod.Resolve(ReportPeriodPreset.CurrentMonth, today)
            : (today, today);

    /// <summary>
    /// Groups by category label with ordinal comparison, so labels differing only in case form
    /// separate slices, and every breakdown id is 0. For example, rows Rent 1000, Supplies 500,
    /// Rent 300 give Rent 1300 (count 2) first, then Supplies 500 (count 1). The totals add TTC
    /// amounts and deductible VAT over all rows.
    /// </summary>
    private async Task<ReportPayloadDto> LoadExpensesAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var rows = await ReportsLedger.LoadExpenseRowsAsync(_db, from, to, query.CategoryId, query.SupplierId, cancellationToken);

        var breakdown = rows
            .GroupBy(r => r.CategoryLabel, StringComparer.Ordinal)
            .Select(g => new ReportBreakdownDto(0, g.Key, g.Sum(r => r.AmountTtcCts), g.Count()))
            .OrderByDescending(g => g.AmountCts)
            .ToList();

        var expense = new ExpenseReportDto(
            rows,
            rows.Sum(r => r.AmountTtcCts),
            rows.Sum(r => r.VatDeductibleCts),
            breakdown);

        // Each loader fills only the section matching its code and passes null for the rest.
        return new ReportPayloadDto(
            ReportCode.Expenses, from, to,
            Expenses: expense, Collected: null, Billed: null, Profit: null, Receivables: null,
            NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// Chooses between two data sources from the requested tab; any tab other than Billed,
    /// including none, produces the collected view with its chart buckets.
    /// </summary>
    private async Task<ReportPayloadDto> LoadRevenueAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        // L'onglet « Facturé » s'appuie sur les actes facturés, ventilés par praticien ;
        // les autres onglets sur les encaissements, ventilés par moyen de paiement.
        if (query.Tab == ReportTab.Billed)
        {
            // Billed rows arrive already aggregated, so the breakdown count adds each row's Count
            // instead of counting rows. The practitioner name is the grouping key and the
            // breakdown id is always 0.
            var billedRows = await ReportsLedger.LoadBilledRowsAsync(_db, from, to, query.PractitionerId, query.ActCategory, cancellationToken);

            var billedBreakdown = billedRows
                .GroupBy(r => r.PractitionerName, StringComparer.Ordinal)
                .Select(g => new ReportBreakdownDto(0, g.Key, g.Sum(r => r.BilledCts), g.Sum(r => r.Count)))
                .OrderByDescending(g => g.AmountCts)
                .ToList();

            return new ReportPayloadDto(
                ReportCode.Revenue, from, to,
                Expenses: null, Collected: null,
                Billed: new BilledReportDto(billedRows, billedRows.Sum(r => r.BilledCts), billedBreakdown),
                Profit: null, Receivables: null,
                NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
        }

        // The optional payment method filter is applied by the ledger query, so breakdown and
        // buckets only see matching methods.
        var rows = await ReportsLedger.LoadCollectedRowsAsync(_db, from, to, query.PaymentMethod, cancellationToken);

        // Breakdown ids are the payment method's integer value and labels its enum name, sorted by
        // amount, largest first.
        var breakdown = rows
            .GroupBy(r => r.Method)
            .Select(g => new ReportBreakdownDto((int)g.Key, g.Key.ToString(), g.Sum(r => r.AmountCts), g.Count()))
            .OrderByDescending(g => g.AmountCts)
            .ToList();

        // Le granulaire du graphe est choisi sur la **durée brute** `to − from`, pas sur la durée
        // en jours ouvrés : un mois entier du 1er au 28/29/30/31 (près de 31 jours selon le mois)
        // doit toujours s'afficher jour par jour.
        var totalDays = to.DayNumber - from.DayNumber;
        // The threshold is inclusive on the daily side. Jan 1 to Jan 31 gives 30 and is daily. Jan
        // 1 to Mar 5 in a non-leap year gives 31 + 28 + 4 = 63, which exceeds 62 and switches to
        // monthly buckets.
        var granularity = totalDays > DailyChartMaxDays ? ReportGranularity.Month : ReportGranularity.Day;

        // Bucket bounds are inclusive at both ends, and every bucket rescans all rows, so the work
        // grows with rows times buckets.
        var buckets = ReportPeriod.Split(from, to, granularity)
            .Select(b => new ReportBucketDto(b.From, b.To, rows.Where(r => r.EntryDate >= b.From && r.EntryDate <= b.To).Sum(r => r.AmountCts)))
            .ToList();

        return new ReportPayloadDto(
            ReportCode.Revenue, from, to,
            Expenses: null,
            Collected: new CollectedReportDto(rows, rows.Sum(r => r.AmountCts), breakdown, buckets),
            Billed: null, Profit: null, Receivables: null,
            NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// Without a requested granularity, profit is bucketed by month.
    /// </summary>
    private async Task<ReportPayloadDto> LoadProfitAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        // Revenue and expense come back as separate per-day series, each filtered into the same
        // bucket bounds.
        var (revenues, expenses) = await ReportsLedger.LoadProfitTotalsAsync(_db, from, to, cancellationToken);
        var granularity = query.Granularity ?? ReportGranularity.Month;

        var buckets = ReportPeriod.Split(from, to, granularity)
            .Select(b => new ProfitBucketDto(
                b.From, b.To,
                revenues.Where(d => d.Day >= b.From && d.Day <= b.To).Sum(d => d.AmountCts),
                expenses.Where(d => d.Day >= b.From && d.Day <= b.To).Sum(d => d.AmountCts)))
            .ToList();

        // The report totals are sums over the buckets, so they always agree with the chart rather
        // than being read separately.
        return new ReportPayloadDto(
            ReportCode.Profit, from, to,
            Expenses: null, Collected: null, Billed: null,
            Profit: new ProfitReportDto(buckets, buckets.Sum(b => b.RevenueCts), buckets.Sum(b => b.ExpenseCts)),
            Receivables: null, NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// The from/to period is echoed in the payload but not used to select data. Debtors come from
    /// the payment service as a current snapshot, filtered only by the requested age bucket.
    /// </summary>
    private async Task<ReportPayloadDto> LoadReceivablesAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        // Réutilisation de l'algorithme autoritaire de M10 (`GetDebtorsAsync`) : le rapport M14 ne
        // recalcule jamais le solde ni l'ancienneté dans son propre lecteur — les deux écrans
        // doivent afficher exactement le même chiffre (U02 §14.3).
        var debtors = await _payments.GetDebtorsAsync(query.AgeBucket, null, cancellationToken).ConfigureAwait(false);

        // With no minimum balance, every debtor is kept. With one, the comparison is inclusive: a
        // minimum of 5000 keeps a balance of exactly 5000.
        var rows = debtors.Items
            .Where(d => query.MinBalanceCts is not { } minBalance || d.OutstandingBalanceCts >= minBalance)
            .Select(d => new ReceivableRowDto(
                d.PatientId, d.FullName, d.Phone, d.OutstandingBalanceCts, d.LastPaymentAt, d.AgeDays, d.Bucket))
            .ToList();

        // Every DebtAgeBucket value gets an entry, in enum declaration order, even with zero
        // debtors, so the breakdown always has the same slices.
        var breakdown = Enum.GetValues<DebtAgeBucket>()
            .Select(bucket =>
            {
                var inBucket = rows.Where(r => r.Bucket == bucket).ToList();
                return new ReportBreakdownDto((int)bucket, bucket.ToString(), inBucket.Sum(r => r.BalanceCts), inBucket.Count);
            })
            .ToList();

        return new ReportPayloadDto(
            ReportCode.Receivables, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null,
            Receivables: new ReceivablesReportDto(rows, rows.Sum(r => r.BalanceCts), breakdown),
            NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// The current period's patients and the previous period's count are read separately. Only the
    /// previous total is kept, for comparison with the current one.
    /// </summary>
    private async Task<ReportPayloadDto> LoadNewPatientsAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var patients = await ReportsLedger.LoadNewPatientsAsync(_db, from, to, cancellationToken);
        var (previousFrom, previousTo) = ReportPeriod.Previous(from, to);
        var previousTotal = await ReportsLedger.CountNewPatientsAsync(_db, previousFrom, previousTo, cancellationToken);

        // The child cutoff is derived from the period end, so age is judged as of the last day of
        // the report.
        var cutoff = DemographicRules.ChildCutoff(to);
        var granularity = query.Granularity ?? ReportGranularity.Month;

        var buckets = ReportPeriod.Split(from, to, granularity)
            .Select(bucket =>
            {
                // Each bucket keeps patients whose creation time, converted to the host's local
                // day, falls inside the bucket. The report total is the sum of bucket totals, not
                // the length of the fetched list.
                var inBucket = patients
                    .Where(p => IsInLocalRange(p.CreatedAtUtc, bucket.From, bucket.To))
                    .ToList();

                // Female and male counts exclude children, and a patient with any other gender is
                // counted only in Total. Female + Male + Child can therefore be less than Total.
                return new NewPatientsBucketDto(
                    bucket.From,
                    bucket.To,
                    Total: inBucket.Count,
                    FemaleCount: inBucket.Count(p => p.Gender == Gender.Female && !IsChild(p, cutoff)),
                    MaleCount: inBucket.Count(p => p.Gender == Gender.Male && !IsChild(p, cutoff)),
                    ChildCount: inBucket.Count(p => IsChild(p, cutoff)));
            })
            .ToList();

        return new ReportPayloadDto(
            ReportCode.NewPatients, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null,
            NewPatients: new NewPatientsReportDto(buckets, buckets.Sum(b => b.Total), previousTotal),
            ActMix: null, NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// A missing birth date counts as not a child, so such patients fall into the female or male
    /// counts by gender.
    /// </summary>
    private static bool IsChild(NewPatientRow row, DateOnly cutoff) =>
        row.BirthDate is { } birthDate && birthDate > cutoff;

    /// <summary>
    /// The result depends on the host machine's time zone setting. A creation just before midnight
    /// UTC can land on the next or previous local day, and so in a different bucket.
    /// </summary>
    private static bool IsInLocalRange(DateTime createdAtUtc, DateOnly from, DateOnly to)
    {
        // Le fuseau de la clinique est le fuseau local du service : la borne du rapport se lit en
        // jours calendaires du poste, pas en UTC pur.
        var localDay = DateOnly.FromDateTime(createdAtUtc.ToLocalTime());
        return localDay >= from && localDay <= to;
    }

    /// <summary>
    /// Act rows and the men/women/children counts come from two independent queries. The act
    /// category filter applies only to the rows, not to the demographic counts.
    /// </summary>
    private async Task<ReportPayloadDto> LoadActMixAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var rows = await ReportsLedger.LoadActMixAsync(_db, from, to, query.ActCategory, cancellationToken);
        var (men, women, children) = await ReportsLedger.CountSeenDemographicsAsync(_db, from, to, cancellationToken);

        return new ReportPayloadDto(
            ReportCode.ActMix, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null, NewPatients: null,
            ActMix: new ActMixReportDto(rows, rows.Sum(r => r.Count), rows.Sum(r => r.BilledCts), MaleCount: men, FemaleCount: women, ChildCount: children),
            NoShow: null, TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// Produces one row per practitioner per bucket, and only practitioners with outcomes in that
    /// bucket appear. Grouping uses the id and name together, so one id returned with two names
    /// would give two rows.
    /// </summary>
    private async Task<ReportPayloadDto> LoadNoShowAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var outcomes = await ReportsLedger.LoadDailyOutcomesAsync(_db, from, to, query.PractitionerId, cancellationToken);
        var granularity = query.Granularity ?? ReportGranularity.Month;

        var rows = new List<NoShowRowDto>();
        foreach (var bucket in ReportPeriod.Split(from, to, granularity))
        {
            // Outcomes are per-day aggregates with a Count, so bucket membership is decided on
            // their day, inclusive at both ends.
            var group = outcomes
                .Where(o => o.Day >= bucket.From && o.Day <= bucket.To)
                .ToList();

            foreach (var practitioner in group.GroupBy(o => new { o.PractitionerId, o.PractitionerName }))
            {
                // Cancelled counts are reported per row but are not carried into the report-level
                // totals.
                rows.Add(new NoShowRowDto(
                    practitioner.Key.PractitionerId,
                    practitioner.Key.PractitionerName,
                    bucket.From,
                    bucket.To,
                    HonoredCount: Sum(practitioner, AppointmentStatus.Honored),
                    NoShowCount: Sum(practitioner, AppointmentStatus.NoShow),
                    CancelledCount: Sum(practitioner, AppointmentStatus.Cancelled)));
            }
        }

        // La période précédente est relevée depuis les seules dates de RDV (KPIs §11), pour
        // afficher la tendance sans ambiguïté sur ce qui est comparé.
        var (previousFrom, previousTo) = ReportPeriod.Previous(from, to);
        // The previous period uses the same practitioner filter, so the trend compares like with
        // like. Its totals are summed straight from the outcomes, since no rows are built for it.
        var previousOutcomes = await ReportsLedger.LoadDailyOutcomesAsync(_db, previousFrom, previousTo, query.PractitionerId, cancellationToken);

        return new ReportPayloadDto(
            ReportCode.NoShows, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null, NewPatients: null, ActMix: null,
            NoShow: new NoShowReportDto(
                rows,
                HonoredCount: rows.Sum(r => r.HonoredCount),
                NoShowCount: rows.Sum(r => r.NoShowCount),
                previousOutcomes.Where(o => o.Status == AppointmentStatus.Honored).Sum(o => o.Count),
                previousOutcomes.Where(o => o.Status == AppointmentStatus.NoShow).Sum(o => o.Count)),
            TopActs: null, LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// Ranks acts by count, then by billed amount, keeps the first ten and numbers them from 1.
    /// Because LINQ ordering is stable, ties on both keys keep the ledger's order.
    /// </summary>
    private async Task<ReportPayloadDto> LoadTopActsAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var totals = await ReportsLedger.LoadActTotalsAsync(_db, from, to, query.ActCategory, query.PractitionerId, cancellationToken);

        var rows = totals
            .OrderByDescending(t => t.Count)
            .ThenByDescending(t => t.BilledCts)
            .Take(TopActCount)
            .Select((t, index) => new TopActRowDto(index + 1, t.Code, t.LabelFr, t.Category, t.Count, t.BilledCts))
            .ToList();

        return new ReportPayloadDto(
            ReportCode.TopActs, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null, NewPatients: null, ActMix: null, NoShow: null,
            TopActs: new TopActsReportDto(rows, rows.Sum(r => r.BilledCts), totals.Sum(t => t.BilledCts), totals.Sum(t => t.Count)),
            LabActivity: null, StockUsage: null);
    }

    /// <summary>
    /// Builds one row per work order, then a breakdown by status and another by laboratory, all
    /// valued by cost.
    /// </summary>
    private async Task<ReportPayloadDto> LoadLabActivityAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        var orders = await ReportsLedger.LoadWorkOrdersAsync(_db, from, to, query.LaboratoryId, query.WorkOrderStatus, cancellationToken);
        // Read once so every row's overdue days use the same reference date.
        var today = _clock.Today;

        var rows = orders
            .Select(w => new LabActivityRowDto(
                w.Number,
                w.PatientName,
                w.LaboratoryId,
                w.LaboratoryName,
                w.WorkType,
                w.Status,
                w.SentAt,
                w.PromisedDate,
                w.ReceivedAt,
                DelayDays: w.SentAt is { } sent && w.ReceivedAt is { } received ? received.DayNumber - sent.DayNumber : null,
                DaysOverdue: WorkOrderRules.DaysOverdue(w.Status, w.PromisedDate, today),
                CostCts: w.CostCts))
            .OrderByDescending(w => w.DaysOverdue)
            .ThenBy(w => w.PromisedDate)
            .ThenBy(w => w.Number, StringComparer.Ordinal)
            .ToList();

        // Every WorkOrderStatus value appears, in enum order, with zero count and cost when no
        // order has it.
        var byStatus = Enum.GetValues<WorkOrderStatus>()
            .Select(status => new ReportBreakdownDto(
                (int)status,
                status.ToString(),
                rows.Where(w => w.Status == status).Sum(w => w.CostCts),
                rows.Count(w => w.Status == status)))
            .ToList();

        // Laboratories are keyed by id and name together and ranked by total cost, highest first.
        var byLab = rows
            .GroupBy(w => new { w.LaboratoryId, w.LaboratoryName })
            .Select(g => new ReportBreakdownDto(g.Key.LaboratoryId, g.Key.LaboratoryName, g.Sum(w => w.CostCts), g.Count()))
            .OrderByDescending(g => g.AmountCts)
            .ToList();

        return new ReportPayloadDto(
            ReportCode.LabActivity, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null, NewPatients: null, ActMix: null, NoShow: null,
            TopActs: null,
            LabActivity: new LabActivityReportDto(rows, byStatus, byLab, rows.Sum(w => w.CostCts)),
            StockUsage: null);
    }

    private async Task<ReportPayloadDto> LoadStockUsageAsync(
        DateOnly from, DateOnly to, ReportQueryDto query, CancellationToken cancellationToken)
    {
        // Movements come back as totals per item and movement type, so items with no movement in
        // the period do not appear in the report.
        var movements = await ReportsLedger.LoadStockMovementsAsync(_db, from, to, query.StockItemId, cancellationToken);

        var rows = movements
            .GroupBy(m => new { m.StockItemId, m.Name, m.Unit, m.CurrentQuantity, m.AlertThreshold, m.UnitCostCts })
            .Select(g =>
            {
                // The valuation uses outgoing quantity only. Math.Round's default rounds halves to
                // even, so 2.5 units at 101 cents gives 252.5, which becomes 252. An item without
                // a unit cost is valued at 0.
                var outQuantity = Sum(g, StockMovementType.Out);
                return new StockUsageRowDto(
                    g.Key.StockItemId,
                    g.Key.Name,
                    g.Key.Unit,
                    InQuantity: Sum(g, StockMovementType.In),
                    OutQuantity: outQuantity,
                    g.Key.CurrentQuantity,
                    g.Key.AlertThreshold,
                    OutValuationCts: g.Key.UnitCostCts is { } cost ? (long)Math.Round(outQuantity * cost) : 0,
                    IsBelowThreshold: g.Key.CurrentQuantity < g.Key.AlertThreshold);
            })
            .OrderByDescending(r => r.OutQuantity)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .ToList();

        return new ReportPayloadDto(
            ReportCode.StockUsage, from, to,
            Expenses: null, Collected: null, Billed: null, Profit: null, Receivables: null, NewPatients: null, ActMix: null, NoShow: null, TopActs: null, LabActivity: null,
            StockUsage: new StockUsageReportDto(rows, rows.Sum(r => r.OutValuationCts), rows.Count(r => r.IsBelowThreshold)));
    }

    /// <summary>
    /// Adds the Count of outcomes with the given status; an empty group or a status with no match
    /// gives 0.
    /// </summary>
    internal static int Sum(IEnumerable<AppointmentOutcome> group, AppointmentStatus status) =>
        group.Where(o => o.Status == status).Sum(o => o.Count);

    /// <summary>
    /// Quantities are doubles, so fractional units are summed as they are; no match gives 0.
    /// </summary>
    internal static double Sum(IEnumerable<StockMovementTotal> group, StockMovementType type) =>
        group.Where(m => m.Type == type).Sum(m => m.Quantity);

    /// <summary>
    /// The attribute supplies this partial method's body and fixes event id 6401 at Information
    /// level. Placeholders bind to the parameters in order.
    /// </summary>
    [LoggerMessage(EventId = 6401, Level = LogLevel.Information, Message = "Rapport {ReportCode} exporté par l'utilisateur {UserId}")]
    private partial void LogExported(string reportCode, int userId);
}
