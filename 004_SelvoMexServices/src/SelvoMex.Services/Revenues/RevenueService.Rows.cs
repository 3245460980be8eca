/*
 * Loads revenue entries matching a caller-supplied filter and returns them as DTOs in display
 * order: the database query projects only the needed columns, then mapping and sorting happen in
 * memory.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    /// <summary>
    /// The scope expression runs in the database, and AsNoTracking leaves the loaded rows detached
    /// from the context.
    /// </summary>
    private async Task<List<RevenueEntryDto>> LoadRowsAsync(
        System.Linq.Expressions.Expression<Func<RevenueEntry, bool>> scope,
        CancellationToken cancellationToken = default)
    {
        // A missing patient, practitioner or payment yields a null name or time; an entry is a
        // reversal if it reverses another entry or its payment reverses another payment.
        var rows = await _db.RevenueEntries.AsNoTracking()
            .Where(scope)
            .Select(r => new
            {
                r.Id,
                r.EntryDate,
                r.Amount,
                r.Method,
                r.Label,
                r.PatientId,
                PatientName = r.Patient == null ? null : r.Patient.LastName + " " + r.Patient.FirstName,
                r.PractitionerId,
                PractitionerName = r.Practitioner == null ? null : r.Practitioner.FullName,
                r.PaymentId,
                PaidAt = r.Payment == null ? (DateTime?)null : r.Payment.PaidAt,
                r.IsLocked,
                IsReversal = r.ReversalOfRevenueEntryId != null || (r.Payment != null && r.Payment.ReversalOfPaymentId != null),
                r.CreatedAtUtc,
            })
            .ToListAsync(cancellationToken);

        // Recorded time prefers PaidAt, else CreatedAtUtc in local time; ties on date and time
        // fall back to Id for a stable order.
        return rows
            .Select(r => new RevenueEntryDto(
                r.Id,
                r.EntryDate,
                r.PaidAt ?? r.CreatedAtUtc.ToLocalTime(),
                ReceivableLedger.ToCts(r.Amount),
                r.Method,
                r.Label,
                r.PatientId,
                r.PatientName,
                r.PractitionerId,
                r.PractitionerName,
                r.PaymentId,
                r.IsLocked,
                r.IsReversal))
            .OrderBy(r => r.EntryDate)
            .ThenBy(r => r.RecordedAtLocal)
            .ThenBy(r => r.Id)
            .ToList();
    }
}
