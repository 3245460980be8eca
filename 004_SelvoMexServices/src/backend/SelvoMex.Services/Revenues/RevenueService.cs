using System.Linq.Expressions;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

public sealed partial class RevenueService : IRevenueService
{
    private readonly SelvoMexDbContext _db;

    public RevenueService(SelvoMexDbContext db)
    {
        _db = db;
    }

    public async Task<List<ClosureAnomalyDto>> GetClosureAnomaliesAsync(DateOnly closureDate, CancellationToken cancellationToken)
    {
        var end = closureDate.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var orphans = await _db.Payments
            .AsNoTracking()
            .Where(p => p.PaidAt < end && !_db.RevenueEntries.Any(r => r.PaymentId == p.Id))
            .Select(p => new
            {
                p.Id,
                p.Amount,
                p.PaidAt,
                PatientName = p.Patient.LastName + " " + p.Patient.FirstName
            })
            .ToListAsync(cancellationToken);

        return orphans.Select(p => new ClosureAnomalyDto(
            ClosureAnomalyKind.PaymentWithoutRevenueEntry,
            null,
            p.Id,
            DateOnly.FromDateTime(p.PaidAt),
            p.PatientName,
            ReceivableLedger.ToCts(p.Amount),
            0L)).ToList();
    }

    public async Task<List<RevenueEntryDto>> GetRevenueEntriesAsync(
        Expression<Func<RevenueEntry, bool>> scope,
        CancellationToken cancellationToken)
    {
        var rows = await _db.RevenueEntries.Where(scope)
            .Select(e => new
            {
                e.Id,
                e.EntryDate,
                e.Amount,
                e.Method,
                TypeName = e.Type.Name,
                e.PatientId,
                PatientName = e.Patient == null ? null : e.Patient.LastName + " " + e.Patient.FirstName,
                e.DoctorId,
                DoctorName = e.Doctor == null ? null : e.Doctor.LastName + " " + e.Doctor.FirstName,
                e.StaffId,
                e.PaidAt,
                HasReceivableJournalLine = _db.ReceivableJournalLines.Any(l => l.RevenueEntryId == e.Id),
                HasPosTransaction = _db.PosTransactions.Any(t => t.RevenueEntryId == e.Id),
                e.CreatedAt
            })
            .OrderBy(e => e.EntryDate)
            .ToListAsync(cancellationToken);

        return rows.Select(e => new RevenueEntryDto(
            e.Id,
            e.EntryDate,
            ReceivableLedger.ToCts(e.Amount),
            (int)e.Method,
            e.TypeName,
            e.PatientId,
            e.PatientName,
            e.DoctorId,
            e.DoctorName,
            e.StaffId,
            e.PaidAt,
            e.HasReceivableJournalLine,
            e.HasPosTransaction,
            e.CreatedAt)).ToList();
    }
}
