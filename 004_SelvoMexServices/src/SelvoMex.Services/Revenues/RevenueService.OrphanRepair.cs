/*
 * Creates the missing revenue entry for a payment, for administrators only. The payment and its
 * patient name are read without tracking, and a fiscally locked month is refused. Inside one
 * transaction holding the cash-desk lock, the code checks that no entry already points at the
 * payment, then inserts one with the practitioner and VAT rate resolved for the payment date. It
 * saves an audit record and commits, then logs the repair and reloads the row.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    public async Task<RevenueOperationResult<RevenueEntryDto>> RepairOrphanPaymentAsync(
        int paymentId,
        RevenueActionContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Any role other than Admin gets Forbidden before the database is queried.
        if (context.Role != UserRole.Admin)
            return new RevenueOperationResult<RevenueEntryDto>(
                RevenueOperationStatus.Forbidden, null);

        var payment = await _db.Payments
            .AsNoTracking()
            .Where(p => p.Id == paymentId)
            .Select(p => new
            {
                p.Id,
                p.Amount,
                p.Method,
                p.PaidAt,
                p.PatientId,
                PatientName = p.Patient.LastName + " " + p.Patient.FirstName,
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (payment is null)
            return new RevenueOperationResult<RevenueEntryDto>(RevenueOperationStatus.NotFound, null);

        // Only the calendar date of PaidAt counts, so a payment made at 23:50 is booked and
        // lock-checked on that day.
        var entryDate = DateOnly.FromDateTime(payment.PaidAt);
        if (await IsMonthFiscallyLockedAsync(entryDate, cancellationToken))
            return Conflict<RevenueEntryDto>("ERR-M07-07");

        await using var tx = await _db.Database.BeginTransactionAsync(cancellationToken);

        // The lock is taken before the duplicate check, so the check and the insert both run
        // inside this transaction after it.
        await CashDeskLedger.LockCashDeskAsync(_db, cancellationToken);

        var duplicate = await _db.RevenueEntries.AnyAsync(
            r => r.PaymentId == paymentId,
            cancellationToken);

        // A payment that already has an entry yields Conflict without an error code, unlike the
        // locked-month case.
        if (duplicate)
        {
            await tx.RollbackAsync(cancellationToken);
            return new RevenueOperationResult<RevenueEntryDto>(
                RevenueOperationStatus.Conflict, null);
        }

        var entry = new RevenueEntry
        {
            EntryDate = entryDate,
            Amount = payment.Amount,
            Method = payment.Method,
            Label = payment.PatientName,
            PatientId = payment.PatientId,
            PractitionerId = await RevenueAttribution.ResolvePractitionerAsync(
                _db,
                payment.PatientId,
                entryDate,
                cancellationToken),
            VatRate = await RevenueAttribution.ResolveVatRateAsync(_db, entryDate, cancellationToken),
            PaymentId = payment.Id,
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId,
        };

        _db.RevenueEntries.Add(entry);
        // The entry is saved first because the audit below records entry.Id.
        await _db.SaveChangesAsync(cancellationToken);

        AddAudit(
            nameof(RevenueEntry),
            entry.Id,
            RepairAction,
            context,
            null,
            SnapshotEntry(ReceivableLedger.ToCts(payment.Amount)));

        // This second save persists the audit, and both saves commit together or not at all.
        await _db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        LogOrphanRepaired(paymentId, entry.Id);

        var created = await LoadRowAsync(entry.Id, cancellationToken);

        return new RevenueOperationResult<RevenueEntryDto>(
            RevenueOperationStatus.Success, created);
    }
}
