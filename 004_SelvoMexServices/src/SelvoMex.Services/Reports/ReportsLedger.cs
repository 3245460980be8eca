using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Services.Expenses;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Reports;

/// <summary>
/// Single source for the reporting queries: expenses, receipts, billed acts, daily totals,
/// patient demographics, appointment outcomes, lab work orders and stock movements.
/// </summary>
/// <remarks>
/// Query-only: not one row is written. The methods return materialised lists, and each call
/// runs its queries one after the other on the given <see cref="DbContext"/>.
/// </remarks>
public static class ReportsLedger
{
    /// <summary>Expense lines in window, newest first, with amounts converted to cents.</summary>
    public static async Task<IReadOnlyList<ExpenseReportRowDto>> LoadExpenseRowsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        int? categoryId,
        int? supplierId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Both ends of the window are inclusive. If from is after to, the result is empty.
        var lines = db.ExpenseEntries
            .AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to);

        // A null filter means no restriction. Filters given together are combined with AND.
        if (categoryId is { } category)
            lines = lines.Where(e => e.ExpenseCategoryId == category);
        if (supplierId is { } supplier)
            lines = lines.Where(e => e.SupplierId == supplier);

        var rows = await lines
            .OrderByDescending(e => e.EntryDate)
            .ThenByDescending(e => e.Id)
            .Select(e => new
            {
                e.EntryDate,
                CategoryLabel = e.ExpenseCategory.LabelFr,
                SupplierName = e.Supplier != null ? e.Supplier.Name : null,
                e.Label,
                e.PieceRef,
                e.AmountTtc,
                e.VatDeductible,
            })
            .ToListAsync(cancellationToken);

        return rows
            .Select(r => new ExpenseReportRowDto(
                r.EntryDate,
                r.CategoryLabel,
                r.SupplierName,
                r.Label,
                r.PieceRef,
                ExpenseLedger.ToCts(r.AmountTtc),
                ExpenseLedger.ToCts(r.VatDeductible)))
            .ToList();
    }

    /// <summary>Incoming-money lines in window — cash taken per <see cref="SelvoMex.Domain.Entities.RevenueEntry"/>.</summary>
    /// <remarks>
    /// Ordering is fixed to newest first, then by id.
    /// </remarks>
    public static async Task<IReadOnlyList<CollectedRowDto>> LoadCollectedRowsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        PaymentMethod? method,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        var lines = db.RevenueEntries
            .AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to);

        if (method is { } filtered)
            lines = lines.Where(e => e.Method == filtered);

        var rows = await lines
            .OrderByDescending(e => e.EntryDate)
            .ThenByDescending(e => e.Id)
            .Select(e => new
            {
                e.EntryDate,
                e.Label,
                PatientName = e.Patient == null
                    ? null
                    : e.Patient.LastName + " " + e.Patient.FirstName,
                e.Method,
                e.Amount,
            })
            .ToListAsync(cancellationToken);

        return rows
            .Select(r => new CollectedRowDto(
                r.EntryDate,
                r.Label,
                r.PatientName,
                r.Method,
                ExpenseLedger.ToCts(r.Amount)))
            .ToList();
    }

    /// <summary>Performed acts in window — what was billed per <see cref="SelvoMex.Domain.Entities.DentalAct"/>, keyed by practitioner and act.</summary>
    /// <remarks>
    /// Rows are ordered by billed amount, highest first, then by act code.
    /// </remarks>
    public static async Task<IReadOnlyList<BilledRowDto>> LoadBilledRowsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        int? practitionerId,
        ActCategory? category,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        var performed = db.PerformedActs
            .AsNoTracking()
            .Where(a => a.Consultation.Date >= from && a.Consultation.Date <= to);

        if (practitionerId is { } practitioner)
            performed = performed.Where(a => a.Consultation.PractitionerId == practitioner);

        if (category is { } filtered)
            performed = performed.Where(a => a.DentalAct.Category == filtered);

        // Rows are keyed by practitioner FullName rather than id, so two practitioners with the
        // same name share a row.
        var grouped = performed
            .GroupBy(a => new
            {
                FullName = a.Consultation.Practitioner.FullName,
                a.DentalAct.Category,
                a.DentalAct.Code,
                a.DentalAct.LabelFr,
            })
            .Select(g => new
            {
                g.Key.FullName,
                g.Key.Category,
                g.Key.Code,
                g.Key.LabelFr,
                Count = g.Count(),
                Billed = g.Sum(a => a.Fee),
            });

        var rows = await grouped.ToListAsync(cancellationToken);

        return rows
            .Select(r => new BilledRowDto(
                r.FullName,
                r.Category,
                r.Code,
                r.LabelFr,
                r.Count,
                ExpenseLedger.ToCts(r.Billed)))
            .OrderByDescending(r => r.BilledCts)
            .ThenBy(r => r.ActCode, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Daily revenue and expense totals — what the horizontal trend chart plots.</summary>
    /// <remarks>
    /// Both streams are collapsed by day in SQL, so no individual entry crosses the wire.
    /// </remarks>
    public static async Task<(IReadOnlyList<DailyTotal> Revenues, IReadOnlyList<DailyTotal> Expenses)> LoadProfitTotalsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // The interpolated raw string goes through SqlQuery as a FormattableString, so from and to
        // become database parameters rather than text spliced into the SQL. Days with no entries
        // produce no row, and there is no ORDER BY, so callers must fill gaps and sort the days
        // themselves.
        var revenues = await db.Database
            .SqlQuery<DailyTotal>($"""
                SELECT "EntryDate" AS "Day", COALESCE(SUM("Amount"), 0) AS "AmountCts"
                FROM "RevenueEntry"
                WHERE "EntryDate" >= {from} AND "EntryDate" <= {to}
                GROUP BY "EntryDate"
                """)
            .ToListAsync(cancellationToken);

        // This is awaited only after the revenue query has finished, because a DbContext cannot
        // run two queries at once.
        var expenses = await db.Database
            .SqlQuery<DailyTotal>($"""
                SELECT "EntryDate" AS "Day", COALESCE(SUM("AmountTtc"), 0) AS "AmountCts"
                FROM "ExpenseEntry"
                WHERE "EntryDate" >= {from} AND "EntryDate" <= {to}
                GROUP BY "EntryDate"
                """)
            .ToListAsync(cancellationToken);

        return (revenues, expenses);
    }

    /// <summary>
    /// Patient creations in window, projected to creation time, birth date and gender only.
    ///
    /// The calendar-date window is localised before being compared with <c>Patient.CreatedAtUtc</c>;
    /// filtering on a calendar date without this conversion would drift by however many hours
    /// separate UTC from the cabinet.
    /// </summary>
    public static async Task<IReadOnlyList<NewPatientRow>> LoadNewPatientsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // The upper bound is exclusive, at local midnight after to. Both CreatedAtUtc comparisons
        // rely on the UTC values that LocalRangeToUtc returns.
        var (startUtc, endUtc) = LocalRangeToUtc(from, to);

        return await db.Patients
            .AsNoTracking()
            .Where(p => p.CreatedAtUtc >= startUtc && p.CreatedAtUtc < endUtc)
            .Select(p => new NewPatientRow(p.CreatedAtUtc, p.BirthDate, p.Gender))
            .ToListAsync(cancellationToken);
    }

    /// <summary>Number of patient records created in window, on the same local-day boundaries as <see cref="LoadNewPatientsAsync"/>.</summary>
    public static async Task<int> CountNewPatientsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        var (startUtc, endUtc) = LocalRangeToUtc(from, to);

        return await db.Patients
            .AsNoTracking()
            .CountAsync(p => p.CreatedAtUtc >= startUtc && p.CreatedAtUtc < endUtc, cancellationToken);
    }

    /// <summary>
    /// Patients who had at least one consultation dated inside the window, split into adult men,
    /// adult women and children (see <see cref="DemographicRules"/> for the child cutoff).
    /// </summary>
    /// <remarks>
    /// A patient without a birth date is counted as an adult. Creation date of the record plays
    /// no part here: only consultations in the window decide who was seen.
    /// </remarks>
    public static async Task<(int Men, int Women, int Children)> CountSeenDemographicsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Age is measured at the end of the window, not at each visit.
        var cutoff = DemographicRules.ChildCutoff(to);

        var baseQuery = db.Patients
            .AsNoTracking()
            .Where(p => p.Consultations.Any(c => c.Date >= from && c.Date <= to));

        // Children are counted whatever their gender. A patient whose birth date is after the
        // cutoff is younger and so counts as a child.
        var children = await baseQuery.CountAsync(
            p => p.BirthDate != null && p.BirthDate > cutoff, cancellationToken);
        // A missing birth date falls on the adult side here and in the women count. Adults whose
        // Gender is neither Male nor Female land in none of the three counts, so the sum can be
        // below the number of patients seen.
        var men = await baseQuery.CountAsync(
            p => p.Gender == Gender.Male && (p.BirthDate == null || p.BirthDate <= cutoff), cancellationToken);
        var women = await baseQuery.CountAsync(
            p => p.Gender == Gender.Female && (p.BirthDate == null || p.BirthDate <= cutoff), cancellationToken);

        return (men, women, children);
    }

    /// <summary>Appointment outcomes in window grouped by practitioner, day and status — the "manqués" half of the control cockpit.</summary>
    /// <remarks>
    /// Grouped in memory rather than in SQL: projecting <c>StartAt</c> to a calendar day
    /// (<c>DateOnly.FromDateTime</c>) is done on the loaded rows.
    /// </remarks>
    public static async Task<IReadOnlyList<AppointmentOutcome>> LoadDailyOutcomesAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        int? practitionerId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // StartAt is compared with local midnight without any UTC conversion, unlike the
        // CreatedAtUtc columns. The upper bound is exclusive at midnight after to. to.AddDays(1)
        // throws on DateOnly.MaxValue.
        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var appointments = db.Appointments
            .AsNoTracking()
            .Where(a => a.StartAt >= start && a.StartAt < end);

        if (practitionerId is { } practitioner)
            appointments = appointments.Where(a => a.PractitionerId == practitioner);

        var rows = await appointments
            .Select(a => new
            {
                a.PractitionerId,
                FullName = a.Practitioner.FullName,
                a.Status,
                a.StartAt,
            })
            .ToListAsync(cancellationToken);

        // Grouping runs on the loaded rows. DateOnly.FromDateTime keeps only the date part of
        // StartAt, so the day is the local wall-clock day stored in StartAt.
        var grouped = rows
            .GroupBy(a => new { a.PractitionerId, a.FullName, Day = DateOnly.FromDateTime(a.StartAt), a.Status })
            .Select(g => new AppointmentOutcome(g.Key.PractitionerId, g.Key.FullName, g.Key.Day, g.Key.Status, g.Count()))
            .ToList();

        return grouped;
    }

    /// <summary>Aggregated act mix per category — the horizontal "products and acts performed" chart.</summary>
    public static async Task<IReadOnlyList<ActMixRowDto>> LoadActMixAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        ActCategory? category,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        var performed = db.PerformedActs
            .AsNoTracking()
            .Where(a => a.Consultation.Date >= from && a.Consultation.Date <= to);

        if (category is { } filtered)
            performed = performed.Where(a => a.DentalAct.Category == filtered);

        var grouped = await performed
            .GroupBy(a => a.DentalAct.Category)
            .Select(g => new { Category = g.Key, Count = g.Count(), Billed = g.Sum(a => a.Fee) })
            .ToListAsync(cancellationToken);

        var rows = new List<ActMixRowDto>();
        // Ordering is by act count, then by billed cents, both highest first, in memory.
        rows.AddRange(grouped
            .Select(r => new ActMixRowDto(r.Category, r.Count, ExpenseLedger.ToCts(r.Billed)))
            .OrderByDescending(r => r.Count)
            .ThenByDescending(r => r.BilledCts));
        return rows;
    }

    /// <summary>Aggregated act volume and fees by individual act — the headcount-by-code report behind the "Actes pratiqués" tab.</summary>
    /// <remarks>
    /// Unlike <see cref="LoadBilledRowsAsync"/>, rows are not split by practitioner: one row per
    /// catalog act. <see cref="LoadActMixAsync"/> stops at category.
    /// </remarks>
    public static async Task<IReadOnlyList<ActTotal>> LoadActTotalsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        ActCategory? category,
        int? practitionerId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        var performed = db.PerformedActs
            .AsNoTracking()
            .Where(a => a.Consultation.Date >= from && a.Consultation.Date <= to);

        if (category is { } filtered)
            performed = performed.Where(a => a.DentalAct.Category == filtered);

        if (practitionerId is { } practitioner)
            performed = performed.Where(a => a.Consultation.PractitionerId == practitioner);

        var grouped = performed
            .GroupBy(a => new { a.DentalAct.Code, a.DentalAct.LabelFr, a.DentalAct.Category })
            .Select(g => new
            {
                g.Key.Code,
                g.Key.LabelFr,
                g.Key.Category,
                Count = g.Count(),
                Billed = g.Sum(a => a.Fee),
            });

        // No ordering is applied, so rows come back in whatever order the database returns them.
        var rows = await grouped.ToListAsync(cancellationToken);

        var materialised = new List<ActTotal>();
        materialised.AddRange(rows
            .Select(r => new ActTotal(r.Code, r.LabelFr, r.Category, r.Count, ExpenseLedger.ToCts(r.Billed))));
        return materialised;
    }

    /// <summary>Work orders created in window, each joined to its laboratory — the labo-suivi ("what's at the labo, what's late") table.</summary>
    public static async Task<IReadOnlyList<WorkOrderRow>> LoadWorkOrdersAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        int? laboratoryId,
        WorkOrderStatus? status,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // CreatedAtUtc is stored in UTC, so the local calendar window is converted before
        // filtering. This is the same conversion the patient queries use.
        var (startUtc, endUtc) = LocalRangeToUtc(from, to);

        var orders = db.WorkOrders
            .AsNoTracking()
            .Where(w => w.CreatedAtUtc >= startUtc && w.CreatedAtUtc < endUtc);

        if (laboratoryId is { } laboratory)
            orders = orders.Where(w => w.LaboratoryId == laboratory);

        if (status is { } filtered)
            orders = orders.Where(w => w.Status == filtered);

        var rows = await orders
            .Select(w => new
            {
                w.Number,
                PatientName = w.Patient.LastName + " " + w.Patient.FirstName,
                w.LaboratoryId,
                LaboratoryName = w.Laboratory.Name,
                w.WorkType,
                w.Status,
                w.SentAt,
                w.PromisedDate,
                w.ReceivedAt,
                w.Cost,
            })
            .ToListAsync(cancellationToken);

        return rows
            .Select(w => new WorkOrderRow(
                w.Number,
                w.PatientName,
                w.LaboratoryId,
                w.LaboratoryName,
                w.WorkType,
                w.Status,
                w.SentAt,
                w.PromisedDate,
                w.ReceivedAt,
                ExpenseLedger.ToCts(w.Cost)))
            .ToList();
    }

    /// <summary>Stock movements in window — the consommation ("what did the consumables cost this week").</summary>
    public static async Task<IReadOnlyList<StockMovementTotal>> LoadStockMovementsAsync(
        SelvoMexDbContext db,
        DateOnly from,
        DateOnly to,
        int? stockItemId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // As in LoadDailyOutcomesAsync, MovedAt is bounded by local midnights with an exclusive
        // end and no zone conversion.
        var start = from.ToDateTime(TimeOnly.MinValue);
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var movements = db.StockMovements
            .AsNoTracking()
            .Where(m => m.MovedAt >= start && m.MovedAt < end);

        if (stockItemId is { } item)
            movements = movements.Where(m => m.StockItemId == item);

        // Grouping is by item and movement type, so one item yields one row per Type it had in the
        // window. Quantity in the key is the item's current stock, while Total sums the movement
        // quantities.
        var grouped = movements
            .GroupBy(m => new
            {
                m.StockItemId,
                m.StockItem.Name,
                m.StockItem.Unit,
                m.StockItem.Quantity,
                m.StockItem.AlertThreshold,
                m.StockItem.UnitCost,
                m.Type,
            })
            .Select(g => new
            {
                g.Key.StockItemId,
                g.Key.Name,
                g.Key.Unit,
                g.Key.Quantity,
                g.Key.AlertThreshold,
                g.Key.UnitCost,
                g.Key.Type,
                Total = g.Sum(m => m.Quantity),
            });

        var rows = await grouped.ToListAsync(cancellationToken);

        return rows
            .Select(r => new StockMovementTotal(
                r.StockItemId,
                r.Name,
                r.Unit,
                r.Quantity,
                r.AlertThreshold,
                r.UnitCost is { } unitCost ? ExpenseLedger.ToCts(unitCost) : null,
                r.Type,
                r.Total))
            .ToList();
    }

    // Localise the calendar-date window first and only then convert — converting midnight-to-midnight
    // in UTC would shift the boundary by however many hours separate UTC from the cabinet's zone.
    private static (DateTime StartUtc, DateTime EndUtc) LocalRangeToUtc(DateOnly from, DateOnly to)
    {
        // Kind must stay Unspecified: ConvertTimeToUtc reads such a value as wall-clock time in
        // the source zone, but throws if the Kind is Utc while the zone is not. It also throws if
        // local midnight does not exist, as on a clock change at midnight.
        var startLocal = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // The end is exclusive: midnight after to. In a zone one hour ahead of UTC, a one-day
        // window becomes 23:00 UTC on the day before up to 23:00 UTC on the day itself.
        var endLocal = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return (
            TimeZoneInfo.ConvertTimeToUtc(startLocal, TimeZoneInfo.Local),
            TimeZoneInfo.ConvertTimeToUtc(endLocal, TimeZoneInfo.Local));
    }
}
