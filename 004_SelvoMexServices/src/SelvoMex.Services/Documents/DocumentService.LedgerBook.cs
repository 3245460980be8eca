/*
 * Assembles the ledger book payload for one calendar month from the shared database context and
 * clock. The requested date is reduced to its month, the lock flag and that month's revenue and
 * expense entries are read, each list is turned into numbered lines in cents, and the totals and
 * issue date are wrapped by Ok into a payload.
 */
using System.Text.Json;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Expenses;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Builds the monthly ledger book: the revenue and expense entries of the requested month,
    /// expressed in integer cents, each list numbered and totalled, together with whether the
    /// fiscal period is locked. A request without a month yields a typed Invalid result.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildLedgerBook(
        DocumentParametersDto parameters,
        Language language,
        bool isDuplicate,
        int? documentId,
        CabinetIdentityDto cabinet,
        CancellationToken cancellationToken)
    {
        // A null parameters object and a missing From both give the Invalid result, and only
        // From's year and month are used.
        if (parameters?.From is not { } monthDate)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.Invalid, null, "ERR-M05-02");
        }

        var year = monthDate.Year;
        var month = monthDate.Month;

        var from = new DateOnly(year, month, 1);
        // Both bounds are inclusive: for a 30-day month, AddMonths(1) reaches day 1 of the next
        // month and AddDays(-1) brings it back to day 30.
        var to = from.AddMonths(1).AddDays(-1);

        var isPeriodClosed = await _db.FiscalPeriodLocks.AnyAsync(
            l => l.Year == year && l.Month == month, cancellationToken);

        // Ordering by Id after EntryDate keeps same-day entries in a fixed order, so the line
        // numbers stay the same when the document is rebuilt.
        var recettes = await _db.RevenueEntries.AsNoTracking()
            .Where(r => r.EntryDate >= from && r.EntryDate <= to)
            .OrderBy(r => r.EntryDate).ThenBy(r => r.Id)
            .Select(r => new { r.EntryDate, r.Label, r.Method, r.Amount })
            .ToListAsync(cancellationToken);

        var dépenses = await _db.ExpenseEntries.AsNoTracking()
            .Where(e => e.EntryDate >= from && e.EntryDate <= to)
            .OrderBy(e => e.EntryDate).ThenBy(e => e.Id)
            .Select(e => new
            {
                e.EntryDate,
                e.Label,
                e.ExpenseCategory.LabelFr,
                e.ExpenseCategory.LabelAr,
                e.AmountTtc,
            })
            .ToListAsync(cancellationToken);

        // Numbering restarts at 1 in each list, and amounts are converted to cents per line.
        var recetteLines = recettes
            .Select((r, index) => new LedgerLineDto(
                index + 1, r.EntryDate, r.Label, r.Method, null, AmountCts: ExpenseLedger.ToCts(r.Amount)))
            .ToList();

        var depenseLines = dépenses
            .Select((e, index) => new LedgerLineDto(
                index + 1,
                e.EntryDate,
                e.Label ?? string.Empty,
                Method: null,
                new LocalizedLabel(e.LabelFr, e.LabelAr),
                ExpenseLedger.ToCts(e.AmountTtc)))
            .ToList();

        // Totals sum the per-line cents, so they equal the printed lines; an empty month totals 0.
        var data = new LedgerBookDocumentDto(
            year, month, isPeriodClosed,
            recetteLines,
            RevenueTotalCts: recetteLines.Sum(l => l.AmountCts),
            depenseLines,
            ExpenseTotalCts: depenseLines.Sum(l => l.AmountCts),
            IssuedOn: _clock.Today);

        return Ok(new DocumentPayloadDto(
            DocumentType.LedgerBook, language, Number: null, isDuplicate, documentId,
            cabinet, LedgerBook: data));
    }
}
