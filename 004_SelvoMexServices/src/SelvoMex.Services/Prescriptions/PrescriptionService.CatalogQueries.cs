/*
 * Serves read-only catalog lookups for prescriptions: a paged medication listing with optional
 * inactive rows and a word-prefix search, the active template list with each template's line
 * count, and the set of active dose-rule keys. Queries run without change tracking, and the
 * medication page is counted, ordered, sliced and then turned into DTOs by ToDtosAsync.
 */
using SelvoMex.Domain;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    public async Task<PagedResult<MedicationDto>> GetMedicationCatalogAsync(
        string? query,
        bool includeInactive,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // A non-positive size falls back to 50 and is then clamped to 1..MaxPageSize, and pages
        // below 1 act as page 1. For example, page 3 with size 20 skips 40 rows.
        var pageSizeClamped = pageSize <= 0 ? 50 : pageSize;
        int ps = Math.Clamp(pageSizeClamped, 1, MaxPageSize);
        int skip = (Math.Max(page, 1) - 1) * ps;

        IQueryable<Medication> q = _db.Medications.AsNoTracking();
        if (!includeInactive)
            q = q.Where(m => m.IsActive);

        // A whitespace-only query trims to empty and leaves the search filter off.
        var needle = query?.Trim();
        if (!string.IsNullOrEmpty(needle))
        {
            q = ApplyWordPrefixFilter(q, BuildWordPrefixPattern(needle));
        }

        // The count runs on the filtered query before Skip/Take, so it covers every match rather
        // than only this page.
        int total = await q.CountAsync(cancellationToken);
        // Id as the last sort key gives a fixed order, so consecutive pages neither repeat nor
        // drop rows.
        var ordered = q
            .OrderBy(m => m.CommercialName)
            .ThenBy(m => m.Form)
            .ThenBy(m => m.Strength)
            .ThenBy(m => m.Id)
            .Skip(skip)
            .Take(ps);

        var rows = await ordered
            .Select(m => new MedicationRow(
                m.Id,
                m.CommercialName,
                m.Inn,
                m.Form,
                m.Strength,
                m.Packaging,
                m.AllergyFamily,
                m.IsCustom,
                m.IsActive))
            .ToListAsync(cancellationToken);

        var items = await ToDtosAsync(rows, cancellationToken);
        return new PagedResult<MedicationDto>(items, total);
    }

    public async Task<IReadOnlyList<PrescriptionTemplateListItemDto>> GetTemplatesAsync(CancellationToken cancellationToken)
    {
        return await _db.PrescriptionTemplates
            .AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Name)
            .ThenBy(t => t.Id)
            .Select(t => new PrescriptionTemplateListItemDto(t.Id, t.Name, t.Lines.Count))
            .ToListAsync(cancellationToken);
    }

    private async Task<HashSet<string>> LoadDoseRuleKeysAsync(CancellationToken cancellationToken)
    {
        var pairs = await _db.DoseCalculatorRules
            .AsNoTracking()
            .Where(r => r.IsActive)
            .Select(r => new { r.Inn, r.ConcentrationLabel })
            .ToListAsync(cancellationToken);
        // The set compares keys ordinally, so lookups must build their keys with the same
        // DoseRuleKey.
        return pairs.Select(r => DoseRuleKey(r.Inn, r.ConcentrationLabel)).ToHashSet(StringComparer.Ordinal);
    }
}
