/*
 * Finds payments made up to the end of a closure date that have no revenue entry, and reports each
 * one as an orphan-payment anomaly, filtering in the database and then mapping the rows in memory.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;
    private readonly ILogger<RevenueService> _logger;

    public RevenueService(SelvoMexDbContext db, IClock clock, ILogger<RevenueService> logger)
    {
        _db = db;
        _clock = clock;
        _logger = logger;
    }

    public async Task<List<ClosureAnomalyDto>> GetClosureAnomaliesAsync(DateOnly closureDate, CancellationToken cancellationToken)
    {
        // For closure date D this is midnight at the start of D+1, so the strict comparison below
        // keeps every payment made at any time during D.
        var end = closureDate.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // There is no lower bound, so unmatched payments from earlier days are reported as well.
        var orphans = await _db.Payments
            .AsNoTracking()
            .Where(p => p.PaidAt < end && !_db.RevenueEntries.Any(r => r.PaymentId == p.Id))
            .Select(p => new
            {
                p.Id,
                p.Amount,
                p.PaidAt,
                PatientName = p.Patient.LastName + " " + p.Patient.FirstName
            })
            .ToListAsync(cancellationToken);

        // If nothing matches, the result is an empty list; each amount is converted with
        // ReceivableLedger.ToCts.
        return orphans.Select(p => new ClosureAnomalyDto(
            ClosureAnomalyKind.OrphanPayment,
            null,
            p.Id,
            DateOnly.FromDateTime(p.PaidAt),
            p.PatientName,
            ReceivableLedger.ToCts(p.Amount),
            0L)).ToList();
    }
}
