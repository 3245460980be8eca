/*
 * Builds a stock-take report payload from a take's counted lines, and lists a patient's printable
 * documents one page at a time. Both methods read with no change tracking and do not depend on
 * each other; the report ends up wrapped in a DocumentPayloadDto through Ok.
 */
using System.Text.Json;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Billing;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Settings;
using SelvoMex.Services.Stock;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    // ---- sksp §25 SKSP_StockTake ----
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockTakeReportAsync(int stockTakeId, Language language, bool isDuplicate, int? documentId, CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // A missing take gives NotFound with every other field null, so no line query runs.
        var take = await _db.StockTakes.AsNoTracking().Where(t => t.Id == stockTakeId).Select(t => new { t.Id, t.TakeDate, t.Status, t.Notes }).FirstOrDefaultAsync(cancellationToken);
        if (take is null) return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null, null, null);

        // Lines with no counted quantity are left out, so uncounted items add nothing to the line
        // count, the difference count or the total.
        var lines = await _db.StockTakeLines.AsNoTracking()
            .Where(l => l.StockTakeId == stockTakeId && l.CountedQty != null)
            .Select(l => new { ItemName = l.StockItem.Name, l.StockItem.Unit, l.StockItem.UnitCost, l.TheoreticalQty, CountedQty = l.CountedQty!.Value })
            .ToListAsync(cancellationToken);

        // Difference is counted minus theoretical: theoretical 10, counted 7 gives -3. A line's
        // value is computed only when its item has a unit cost and stays null otherwise. Lines are
        // sorted by largest absolute difference, then by name in the current culture.
        var lineDtos = lines.Select(l =>
        {
            var diff = l.CountedQty - l.TheoreticalQty;
            var unitCts = l.UnitCost.HasValue ? ExpenseLedger.ToCts(l.UnitCost.Value) : (long?)null;
            return new StockTakeReportLineDto(l.ItemName, l.Unit, l.TheoreticalQty, l.CountedQty, diff, unitCts.HasValue ? StockRules.LineValueCts(diff, unitCts) : null);
        }).OrderByDescending(l => Math.Abs(l.Difference)).ThenBy(l => l.ItemName, StringComparer.CurrentCulture).ToList();

        // Differences within 0.000000001 of zero count as no difference, which absorbs
        // floating-point noise. Lines with a null value add 0 to the total.
        var document = new StockTakeReportDocumentDto(take.Id, take.TakeDate, take.Status, take.Notes, lineDtos, lineDtos.Count, lineDtos.Count(l => Math.Abs(l.Difference) > 0.000000001), lineDtos.Sum(l => l.DifferenceValueCts ?? 0), _clock.Today);
        return Ok(new DocumentPayloadDto(DocumentType.StockTakeReport, language, null, isDuplicate, documentId, cabinet, null, null, null, null, null, null, null, null, null, document, null, null, null, null, null, null, false));
    }

    // -----------------------------------------------------------------
    // R-pacijent (FB121 / RD5)
    // -----------------------------------------------------------------

    public async Task<PagedResult<PrintableDocumentRowDto>> ListForPatientAsync(int patientId, IReadOnlyCollection<DocumentType>? types, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        var query = _db.PrintableDocuments
            .AsNoTracking()
            .Where(d => d.PatientId == patientId);

        // A null or empty type set applies no type filter.
        if (types is not null && types.Count > 0)
        {
            query = query.Where(d => types.Contains(d.Type));
        }

        // The total is counted before paging, so it covers every matching row.
        var total = await query.CountAsync(cancellationToken);

        // A page of 1 or less skips nothing; page 3 with size 20 skips 40.
        var skip = Math.Max(0, (page - 1)) * pageSize;
        // Newest first, with Id breaking ties so page contents stay stable; the last flag is true
        // only for a non-empty file path.
        var items = await query
            .OrderByDescending(d => d.CreatedAtUtc)
            .ThenByDescending(d => d.Id)
            .Skip(skip)
            .Take(pageSize)
            .Select(d => new PrintableDocumentRowDto(
                d.Id,
                d.Type,
                d.Number,
                d.Language,
                d.CreatedAtUtc,
                (d.FilePath != null && d.FilePath != string.Empty)))
            .ToListAsync(cancellationToken);

        return new PagedResult<PrintableDocumentRowDto>(items, total);
    }
}
