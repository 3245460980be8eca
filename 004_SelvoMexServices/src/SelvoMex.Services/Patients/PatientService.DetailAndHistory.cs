/*
 * Reads a patient's detail view and medical histories without change tracking. GetAsync projects
 * the patient, related names, balance, consultation count and sorted histories in one query, then
 * counts printable documents in a second query before building the DTO. Both methods sort
 * histories the same way, so the two lists match.
 */
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace SelvoMex.Services.Patients;

public sealed partial class PatientService : IPatientService
{
    public async Task<PatientDetailDto?> GetAsync(int patientId, CancellationToken cancellationToken)
    {
        var row = await _db.Patients.AsNoTracking()
            .Where(p => p.Id == patientId)
            .Select(p => new PatientDetailRow(
                p,
                p.Wilaya != null ? p.Wilaya.NameFr : null,
                p.Practitioner != null ? p.Practitioner.FullName : null,
                p.Receivable != null ? p.Receivable.OutstandingBalance : 0m,
                p.Consultations.Count,
                p.MedicalHistories
                    .OrderByDescending(m => m.IsCritical)
                    .ThenBy(m => m.Id)
                    .Select(m => new MedicalHistoryDto(
                        m.Id, m.PatientId, m.Type, m.Label, m.IsCritical, m.Notes, m.CreatedAtUtc))
                    .ToList()))
            .FirstOrDefaultAsync(cancellationToken);
        // An unknown id returns null, and the document count query is skipped.
        if (row is null) return null;

        var documentCount = await _db.PrintableDocuments.CountAsync(
            d => d.PatientId == patientId, cancellationToken);

        var p = row.Patient;
        // Age is computed from BirthDate and _clock.Today when the patient is read.
        return new PatientDetailDto(
            p.Id, p.LastName, p.FirstName, p.BirthDate, p.IsBirthDateEstimated,
            ComputeAgeYears(p.BirthDate, _clock.Today), p.Gender,
            p.Phone, p.Phone2, p.Email, p.Address, p.WilayaId, row.WilayaNameFr,
            p.PractitionerId, row.PractitionerName, p.BloodType, p.NationalId,
            p.Barcode, p.Notes, ToCts(row.OutstandingBalance),
            row.MedicalHistories, row.ConsultationCount, documentCount,
            p.CreatedAtUtc, p.UpdatedAtUtc);
    }

    public async Task<IReadOnlyList<MedicalHistoryDto>> ListMedicalHistoriesAsync(
        int patientId, CancellationToken cancellationToken)
    {
        // Sorting descending on the bool puts critical entries first, then ties are ordered by Id.
        // For example, Ids 5 (critical), 2 and 3 (critical) come out as 3, 5, 2. An unknown
        // patient yields an empty list, not null.
        return await _db.MedicalHistories.AsNoTracking()
            .Where(m => m.PatientId == patientId)
            .OrderByDescending(m => m.IsCritical).ThenBy(m => m.Id)
            .Select(m => new MedicalHistoryDto(
                m.Id, m.PatientId, m.Type, m.Label, m.IsCritical, m.Notes, m.CreatedAtUtc))
            .ToListAsync(cancellationToken);
    }
}
