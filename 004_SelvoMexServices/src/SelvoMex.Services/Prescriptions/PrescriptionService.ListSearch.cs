/*
 * Returns one page of prescriptions, optionally narrowed to one patient and a text query, with
 * patient and practitioner names, line count and whether a prescription document exists.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    public async Task<PagedResult<PrescriptionListItemDto>> SearchPrescriptionsAsync(
        int? patientId,
        string? query,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        // A non-positive pageSize falls back to 50 and is then clamped to 1..MaxPageSize; a page
        // below 1 counts as page 1, so page 3 with size 50 skips 100 rows.
        var take = Math.Clamp(pageSize <= 0 ? 50 : pageSize, 1, MaxPageSize);
        var skip = (Math.Max(page, 1) - 1) * take;

        // IgnoreQueryFilters drops the context's global query filters, so the search also returns
        // rows those filters would hide.
        var rxs = _db.Prescriptions
            .AsNoTracking()
            .IgnoreQueryFilters();

        if (patientId is { } pid)
            rxs = rxs.Where(p => p.PatientId == pid);

        var q = query?.Trim();
        if (!string.IsNullOrEmpty(q))
        {
            // The number matches case-insensitively, and names also ignore accents because
            // Unaccent wraps both the column and the pattern; backslash is the escape character.
            var like = "%" + EscapeLikePattern(q) + "%";
            rxs = rxs.Where(p =>
                EF.Functions.ILike(p.Number, like, "\\") ||
                EF.Functions.ILike(
                    SelvoMexDbFunctions.Unaccent(p.Patient.LastName),
                    SelvoMexDbFunctions.Unaccent(like),
                    "\\") ||
                EF.Functions.ILike(
                    SelvoMexDbFunctions.Unaccent(p.Patient.FirstName),
                    SelvoMexDbFunctions.Unaccent(like),
                    "\\"));
        }

        // The count runs before ordering and paging, so total covers every match, not just this
        // page.
        var total = await rxs.CountAsync(cancellationToken);

        // Id breaks ties between equal issue dates so pages neither overlap nor skip rows;
        // IsPrinted is an existence subquery inside the same SQL.
        var pageItems = await rxs
            .OrderByDescending(p => p.IssuedDate)
            .ThenByDescending(p => p.Id)
            .Skip(skip)
            .Take(take)
            .Select(p => new PrescriptionListRow(
                p.Id,
                p.Number,
                p.PatientId,
                p.Patient.LastName,
                p.Patient.FirstName,
                p.PractitionerId,
                p.Practitioner.FullName,
                p.IssuedDate,
                p.Language,
                p.Lines.Count,
                _db.PrintableDocuments.Any(d =>
                    d.Type == DocumentType.Prescription &&
                    d.SourceEntityId == p.Id)))
            .ToListAsync(cancellationToken);

        // Patient names are joined in memory after the query runs, through FullName.
        return new PagedResult<PrescriptionListItemDto>(
            pageItems.ConvertAll(r => new PrescriptionListItemDto(
                r.Id,
                r.Number,
                r.PatientId,
                FullName(r.LastName, r.FirstName),
                r.PractitionerId,
                r.PractitionerName,
                r.IssuedDate,
                r.Language,
                r.LineCount,
                r.IsPrinted)),
            total);
    }
}
