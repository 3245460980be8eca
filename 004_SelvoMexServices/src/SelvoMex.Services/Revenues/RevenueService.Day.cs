/*
 * Builds the revenue summary for one day from that day's entry rows and grouped totals, and
 * attaches the day's non-reversed cash closure when one exists.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    public async Task<RevenueDayDto> GetDayAsync(DateOnly day, CancellationToken cancellationToken = default)
    {
        var rows = await LoadRowsAsync(r => r.EntryDate == day, cancellationToken);

        // Reversed closures are skipped, and an unordered FirstOrDefault takes one closure per
        // day; the creator's name comes from a subquery and stays null when no creating user is
        // recorded.
        var closure = await _db.CashClosures.AsNoTracking()
            .Where(c => c.ClosureDate == day && !c.IsReversed)
            .Select(c => new
            {
                c.Id, c.ClosureDate, c.TotalAmount, c.LineCount, c.Notes, c.CreatedAtUtc,
                UserName = c.CreatedByUserId == null
                    ? null
                    : _db.Users.Where(u => u.Id == c.CreatedByUserId).Select(u => u.FullName).FirstOrDefault(),
            })
            .FirstOrDefaultAsync(cancellationToken);

        // A day with no rows sums to 0; the closure amount goes through ReceivableLedger.ToCts and
        // its timestamp through ToLocalTime.
        return new(day, rows, rows.Sum(r => r.AmountCts), TotalsByMethod(rows), TotalsByPractitioner(rows),
            closure == null ? null
                : new(closure.Id, closure.ClosureDate,
                      ReceivableLedger.ToCts(closure.TotalAmount), closure.LineCount, closure.Notes,
                      closure.CreatedAtUtc.ToLocalTime(), closure.UserName));
    }
}
