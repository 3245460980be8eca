/*
 * Finds past days whose revenue entries are still unlocked and unclosed, and revenue entries whose
 * amount differs from their linked payment. GetOpenDaysAsync filters in the database, then groups
 * by date in memory, counting rows and summing cents; GetAmountMismatchesAsync applies a
 * caller-supplied filter before its own mismatch check.
 */
using System.Linq.Expressions;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    // Dias ainda nao fechados que possuem pelo menos uma linha de receita que nao foi fechada.
    public async Task<IReadOnlyList<OpenDayDto>> GetOpenDaysAsync(CancellationToken cancellationToken)
    {
        // Entries dated today are left out because the comparison below is strictly less-than.
        var today = _clock.Today;
        // A day counts as closed only through a non-reversed closure for that date, so reversing a
        // closure reopens its entries.
        var rows = await _db.RevenueEntries.AsNoTracking()
            .Where(r => !r.IsLocked
                   && r.EntryDate < today
                   && !_db.CashClosures.Any(c => c.ClosureDate == r.EntryDate && !c.IsReversed))
            .Select(r => new { r.EntryDate, r.Amount })
            .ToListAsync(cancellationToken);

        var output = new List<OpenDayDto>();
        // Each amount is converted to cents before summing, and days come out oldest first.
        output.AddRange(rows
            .GroupBy(r => r.EntryDate)
            .OrderBy(g => g.Key)
            .Select(g => new OpenDayDto(
                g.Key,
                g.Count(),
                g.Sum(r => ReceivableLedger.ToCts(r.Amount)))));
        return output.AsReadOnly();
    }

    // Linhas de receita cujo valor diverge do pagamento vinculado.
    private async Task<List<ClosureAnomalyDto>> GetAmountMismatchesAsync(Expression<Func<RevenueEntry, bool>> scope, CancellationToken cancellationToken)
    {
        // Because the scope is an expression, EF Core can translate it into the SQL query instead
        // of filtering after loading.
        var rows = await _db.RevenueEntries.AsNoTracking()
            .Where(scope)
            .Where(r => r.PaymentId != null && r.Payment!.Amount != r.Amount)
            .Select(r => new { r.Id, PaymentId = r.PaymentId!.Value, r.EntryDate, r.Label,
                PaymentAmount = r.Payment!.Amount, r.Amount })
            .ToListAsync(cancellationToken);
        // The payment amount comes before the entry amount, both converted to cents.
        return rows.Select(r => new ClosureAnomalyDto(ClosureAnomalyKind.AmountMismatch, r.Id, r.PaymentId, r.EntryDate, r.Label,
            ReceivableLedger.ToCts(r.PaymentAmount), ReceivableLedger.ToCts(r.Amount))).ToList();
    }
}
