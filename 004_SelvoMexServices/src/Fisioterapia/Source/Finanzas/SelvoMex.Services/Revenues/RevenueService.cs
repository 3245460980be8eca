using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Options;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    public async Task<RevenueDayDto> GetDayAsync(DateOnly day, CancellationToken cancellationToken = default)
    {
        var rows = await LoadRowsAsync(r => r.EntryDate == day, cancellationToken);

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

        return new(day, rows, rows.Sum(r => r.AmountCts), TotalsByMethod(rows), TotalsByPractitioner(rows),
            closure == null ? null
                : new(closure.Id, closure.ClosureDate,
                      ReceivableLedger.ToCts(closure.TotalAmount), closure.LineCount, closure.Notes,
                      closure.CreatedAtUtc.ToLocalTime(), closure.UserName));
    }

    public async Task<IReadOnlyList<OpenDayDto>> GetOpenDaysAsync(CancellationToken cancellationToken = default)
    {
        // Días con movimientos sin cierre vigente.
        var days = await _db.PaymentLines.AsNoTracking()
            .Where(l => l.PaymentDate != null && l.IsActive)
            .Select(l => new { Date = l.PaymentDate!.Value, CloseDay = OperationalDay.Of(l.PaymentDeclaredAtUtc!.Value) })
            .Union(_db.Expenses.AsNoTracking()
                .Where(e => e.IsActive)
                .Select(e => new { Date = e.ExpenseDate, CloseDay = OperationalDay.Of(e.CreatedAtUtc) }))
            // Cierres reversados no cuentan.
            .Except(_db.CashClosures.AsNoTracking().Where(c => !c.IsReversed).Select(c => new { Date = c.ClosureDate, CloseDay = c.CloseDay }))
            .Distinct()
            .OrderByDescending(d => d.Date)
            .ToListAsync(cancellationToken);

        return days.Select(d => new OpenDayDto(d.Date, d.CloseDay)).ToList();
    }
}
