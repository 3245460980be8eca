/*
 * Runs read-only patient and dental-act searches against the database context. SearchAsync
 * normalizes the paging inputs and counts all filtered matches. It then fetches one sorted page as
 * lightweight rows and maps them to DTOs, computing ages against a single clock date and
 * converting balances with ToCts. SearchDentalActsAsync returns up to 200 active acts, optionally
 * filtered by code or label.
 */
using Microsoft.EntityFrameworkCore;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Data;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService : IPatientService
{
    public async Task<PagedResult<PatientListItemDto>> SearchAsync(
        string? query, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // A zero or negative page size falls back to DefaultPageSize, and the clamp then keeps the
        // result between 1 and 200, so a request for 500 gets 200.
        var size = pageSize <= 0 ? DefaultPageSize : pageSize;
        var clamped = Math.Clamp(size, 1, 200);
        // A page below 1 counts as page 1; for example, page 3 with size 20 skips 40 rows.
        var skip = (Math.Max(page, 1) - 1) * clamped;

        var baseQuery = ApplySearchFilter(_db.Patients.AsNoTracking(), query);

        // The count runs before Skip and Take, so it covers every match rather than just this
        // page.
        var total = await baseQuery.CountAsync(cancellationToken);

        // Ordering by Id last keeps pages stable when names tie. Patients without a receivable get
        // a balance of 0.
        var rows = await baseQuery
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName).ThenBy(p => p.Id)
            .Skip(skip).Take(clamped)
            .Select(p => new PatientListRow(
                p.Id,
                p.LastName,
                p.FirstName,
                p.Gender,
                p.BirthDate,
                p.IsBirthDateEstimated,
                p.Phone,
                p.Barcode,
                p.Receivable != null ? p.Receivable.OutstandingBalance : 0m,
                p.CreatedAtUtc,
                p.MedicalHistories.Any(m => m.IsCritical)))
            .ToListAsync(cancellationToken);

        // Today is read once, so every row's age uses the same date.
        var today = _clock.Today;
        var items = rows
            .Select(r => new PatientListItemDto(
                r.Id,
                r.LastName,
                r.FirstName,
                r.Gender,
                ComputeAgeYears(r.BirthDate, today),
                r.IsBirthDateEstimated,
                r.Phone,
                r.Barcode,
                ToCts(r.OutstandingBalance),
                r.CreatedAtUtc,
                r.HasCriticalHistory))
            .ToList();

        return new PagedResult<PatientListItemDto>(items, total);
    }

    public async Task<IReadOnlyList<DentalActDto>> SearchDentalActsAsync(
        string? query, CancellationToken cancellationToken = default)
    {
        var q = _db.DentalActs.AsNoTracking().Where(a => a.IsActive);
        var normalized = query?.Trim();
        if (!string.IsNullOrEmpty(normalized))
        {
            // The pattern is unaccented like the labels, so accented and plain spellings match
            // each other.
            var contains = $"%{EscapeLikePattern(normalized)}%";
            q = q.Where(a =>
                EF.Functions.ILike(a.Code, contains)
                || EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(a.LabelFr),
                                      SelvoMexDbFunctions.Unaccent(contains))
                || EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(a.LabelAr),
                                      SelvoMexDbFunctions.Unaccent(contains)));
        }

        // This method takes no paging, so any matches beyond the first 200 are dropped.
        var rows = await q.OrderBy(a => a.Category)
                         .ThenBy(a => a.Code)
                         .Take(200)
                         .Select(a => new DentalActRow(a.Id, a.Code, a.LabelFr, a.LabelAr, a.Category, a.Price))
                         .ToListAsync(cancellationToken);

        return rows.Select(a => new DentalActDto(
            a.Id, a.Code, a.LabelFr, a.LabelAr, a.Category, ToCts(a.Price))).ToList();
    }
}
