/*
 * Builds one dashboard snapshot for a GET endpoint that requires read access under "M14". The
 * handler takes today's date from the injected clock and derives the day and month windows from
 * it. It then runs EF Core queries one after another on the same context: counts, outstanding
 * receivables, recent patients, act categories, a demographic split, upcoming fiscal events,
 * new-patient counts and the latest finished backup. Some results are shaped in memory after
 * loading, such as full names, ages from ComputeAgeYears and days remaining. All of them go into a
 * single DashboardDto returned with 200.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Dashboard;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using SelvoMex.Server.Security;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// REST endpoint that exposes the aggregated dashboard payload.
/// </summary>
public static class DashboardEndpoints
{
    // Number of recently created patients shown on the dashboard.
    private const int LastPatientsCount = 5;
    // Number of upcoming fiscal deadlines shown on the dashboard.
    private const int FiscalDeadlinesCount = 3;
    // Demographic group labels.
    private const string MaleGroup = "Male";
    private const string FemaleGroup = "Female";
    private const string ChildGroup = "Child";

    /// <summary>
    /// Maps the <c>/api/dashboard</c> GET endpoint.
    /// </summary>
    /// <param name="app">Route builder of the host application.</param>
    public static void MapDashboardEndpoints(this IEndpointRouteBuilder app)
    {
        // The context, clock and cancellation token in the handler's signature are bound by
        // minimal-API parameter binding, the first two from DI.
        app.MapGet("/api/dashboard", GetDashboardAsync)
            .RequirePermission("M14", AccessLevel.Read);
    }

    /// <summary>
    /// Builds the dashboard payload using the domain-level contracts (queue,
    /// agenda, collection pending, last created patients, act categories,
    /// demographic breakdown, upcoming fiscal deadlines, new patients and
    /// last backup).
    /// </summary>
    /// <param name="db">EF context resolved from DI.</param>
    /// <param name="clock">Clock abstraction.</param>
    /// <param name="cancellationToken">Per-request cancellation token.</param>
    /// <returns>200 with the populated dashboard payload.</returns>
    private static async Task<IResult> GetDashboardAsync(
        SelvoMexDbContext db,
        IClock clock,
        CancellationToken cancellationToken)
    {
        var today = clock.Today;
        // The month window is half-open, from monthStart up to but not including nextMonthStart.
        // For the 17th of any month it covers the 1st up to the 1st of the next month, and
        // AddMonths also rolls December over into January.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var nextMonthStart = monthStart.AddMonths(1);

        int patientCount = await db.Patients.CountAsync(cancellationToken);

        // Counts only entries for today whose status is still Waiting or Called.
        int queueWaiting = await db.WaitingQueueEntries
            .CountAsync(
                e => e.EntryDate == today
                     && (e.Status == WaitingStatus.Waiting
                         || e.Status == WaitingStatus.Called),
                cancellationToken);

        // StartAt is a DateTime, so the calendar day becomes the range from midnight up to but not
        // including the next midnight.
        var dayStart = today.ToDateTime(TimeOnly.MinValue);
        var dayEnd = dayStart.AddDays(1);

        int agendaActive = await db.Appointments
            .CountAsync(
                a => a.StartAt >= dayStart && a.StartAt < dayEnd
                     && a.Status != AppointmentStatus.Cancelled,
                cancellationToken);

        // Balances of Open and Partial receivables are loaded and summed in memory. An empty list
        // sums to 0.
        var outstandingBalances = await db.Receivables
            .Where(r => r.Status == ReceivableStatus.Open
                     || r.Status == ReceivableStatus.Partial)
            .Select(r => r.OutstandingBalance)
            .ToListAsync(cancellationToken);

        // Converts the total to whole cents, rounding midpoints away from zero. With a factor of
        // 100, 12.345 becomes 1234.5, which rounds to 1235.
        long collectionPendingCents = (long)decimal.Round(
            outstandingBalances.Sum() * MoneyFormat.CentimesPerDinar,
            0,
            MidpointRounding.AwayFromZero);

        // Takes the five newest patients, using Id as a tie-breaker for a stable order. The
        // practitioner is the assigned one, or else the one on the latest consultation by Date
        // then Id, or null if neither exists.
        var lastPatientsRaw = await db.Patients
            .OrderByDescending(p => p.CreatedAtUtc)
            .ThenByDescending(p => p.Id)
            .Take(LastPatientsCount)
            .Select(p => new
            {
                p.LastName,
                p.FirstName,
                p.Gender,
                p.BirthDate,
                PractitionerName = p.Practitioner != null
                    ? p.Practitioner.FullName
                    : p.Consultations
                        .OrderByDescending(c => c.Date).ThenByDescending(c => c.Id)
                        .Select(c => c.Practitioner.FullName)
                        .FirstOrDefault(),
                p.CreatedAtUtc
            })
            .ToListAsync(cancellationToken);

        // Names are formatted as "LastName FirstName", and ages are computed against the clock's
        // today, not the server's date.
        var lastPatients = lastPatientsRaw
            .Select(p => new LastPatientDto(
                $"{p.LastName} {p.FirstName}",
                p.Gender,
                ComputeAgeYears(p.BirthDate, today),
                p.PractitionerName,
                p.CreatedAtUtc))
            .ToList();

        // Only acts whose consultation falls in the current month are counted, grouped by category
        // and ordered by category key. A category with no acts this month does not appear.
        var actCategories = await db.PerformedActs
            .Where(a => a.Consultation.Date >= monthStart
                     && a.Consultation.Date < nextMonthStart)
            .GroupBy(a => a.DentalAct.Category)
            .OrderBy(g => g.Key)
            .Select(g => new ActCategoryCountDto(g.Key, g.Count()))
            .ToListAsync(cancellationToken);

        // A patient whose birth date is later than this cutoff counts as a child.
        var childCutoff = DemographicRules.ChildCutoff(today);

        // This query is only composed here and runs inside each of the three counts below. Each
        // patient counts once, however many consultations they had this month.
        var patientsThisMonth = db.Patients
            .Where(p => p.Consultations
                .Any(c => c.Date >= monthStart && c.Date < nextMonthStart));

        // A patient with no birth date is never a child, so they land in the male or female count.
        // The three groups do not overlap.
        int children = await patientsThisMonth
            .CountAsync(
                p => p.BirthDate != null && p.BirthDate > childCutoff,
                cancellationToken);

        // A non-child patient whose Gender is neither Male nor Female falls into no group.
        int male = await patientsThisMonth
            .CountAsync(
                p => p.Gender == Gender.Male
                     && (p.BirthDate == null || p.BirthDate <= childCutoff),
                cancellationToken);

        int female = await patientsThisMonth
            .CountAsync(
                p => p.Gender == Gender.Female
                     && (p.BirthDate == null || p.BirthDate <= childCutoff),
                cancellationToken);

        var demographicGroups = new List<DemographicGroupDto>
        {
            new(MaleGroup, male),
            new(FemaleGroup, female),
            new(ChildGroup, children)
        };

        // Skips Done events and events already past due, keeping the three earliest.
        var fiscalDeadlineItems = await db.FiscalEvents
            .Where(e => e.Status != FiscalEventStatus.Done
                     && e.DueDate >= today)
            .OrderBy(e => e.DueDate)
            .Take(FiscalDeadlinesCount)
            .Select(e => new
            {
                e.Title,
                e.DueDate
            })
            .ToListAsync(cancellationToken);

        // Days remaining is the DayNumber difference, so an event due today gives 0 and one due
        // tomorrow gives 1. The filter above keeps it non-negative.
        var fiscalDeadlines = fiscalDeadlineItems
            .Select(e => new FiscalDeadlineDto(
                e.Title,
                e.DueDate,
                e.DueDate.DayNumber - today.DayNumber))
            .ToList();

        // CreatedAtUtc is stored in UTC, so the local month starts are converted using the
        // server's local time zone before comparing.
        var monthStartUtc = TimeZoneInfo.ConvertTimeToUtc(
            monthStart.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified),
            TimeZoneInfo.Local);
        var previousMonthStartUtc = TimeZoneInfo.ConvertTimeToUtc(
            monthStart.AddMonths(-1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified),
            TimeZoneInfo.Local);

        // There is no upper bound, so any creation time from monthStartUtc onward is counted.
        int newPatientsThisMonth = await db.Patients
            .CountAsync(p => p.CreatedAtUtc >= monthStartUtc, cancellationToken);

        int newPatientsPreviousMonth = await db.Patients
            .CountAsync(p => p.CreatedAtUtc >= previousMonthStartUtc
                            && p.CreatedAtUtc < monthStartUtc, cancellationToken);

        // Picks the most recent finished backup, whether it succeeded or not.
        var lastBackupRecord = await db.Backups
            .Where(b => b.FinishedAtUtc != null)
            .OrderByDescending(b => b.FinishedAtUtc)
            .Select(b => new { b.FinishedAtUtc, b.Success, b.ExternalPath })
            .FirstOrDefaultAsync(cancellationToken);

        // The null-forgiving access holds because the query keeps only records with FinishedAtUtc
        // set. The last field is true when ExternalPath is not blank.
        DashboardBackupDto? lastBackup = lastBackupRecord is null
            ? null
            : new DashboardBackupDto(
                lastBackupRecord.FinishedAtUtc!.Value,
                lastBackupRecord.Success,
                !string.IsNullOrWhiteSpace(lastBackupRecord.ExternalPath));

        var dto = new DashboardDto(
            patientCount,
            queueWaiting,
            agendaActive,
            collectionPendingCents,
            lastPatients,
            actCategories,
            demographicGroups,
            fiscalDeadlines,
            newPatientsThisMonth,
            newPatientsPreviousMonth,
            lastBackup);

        return Results.Ok(dto);
    }

    /// <summary>
    /// Computes the age in whole years at <paramref name="today"/> given a
    /// birth date.
    /// </summary>
    /// <param name="birthDate">Birth date (null when unknown).</param>
    /// <param name="today">Reference calendar day.</param>
    /// <returns>Number of full years, or <c>null</c> when birth date is missing.</returns>
    private static int? ComputeAgeYears(DateOnly? birthDate, DateOnly today)
    {
        // An unknown birth date yields a null age.
        if (birthDate is not { } date)
        {
            return null;
        }

        // The year difference is reduced by one if the birthday has not yet come this year. For
        // someone born on the 20th, checked on the 10th of the same month ten years later, the
        // difference is 10, today.AddYears(-10) is the 10th, and the birth date is later, so the
        // age is 9.
        int age = today.Year - date.Year;
        if (date > today.AddYears(-age))
        {
            age--;
        }

        // A birth date after today would give a negative age, so it is clamped to 0.
        return age < 0 ? 0 : age;
    }
}
