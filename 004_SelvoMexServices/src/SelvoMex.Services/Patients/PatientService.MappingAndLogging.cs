/*
 * Turns consultation entities into transport objects and holds text, money and log helpers for the
 * patient service. ProjectConsultations stays an IQueryable, so the query provider translates it
 * and reads only the listed columns, acts included. ToDto then maps those rows into DTOs,
 * converting decimal fees and discounts to integer cents with ToCts. FromCts converts cents back
 * to decimal. Normalize and EscapeLikePattern prepare user text before storage or search.
 */
using System.Linq.Expressions;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Patients;

/// <summary>
/// Implementation par defaut de <see cref="IPatientService"/>.
/// </summary>
public sealed partial class PatientService : IPatientService
{
    /// <summary>
    /// Decimal amounts are in dinars and DTO amounts in long cents; this factor links the two.
    /// </summary>
    private const decimal CentsPerDinar = 100m;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; a single static
    /// instance is reused for every audit serialization.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Acts are ordered by Id so each consultation's act list comes back in a stable order between
    /// calls.
    /// </summary>
    private static IQueryable<ConsultationRow> ProjectConsultations(IQueryable<Consultation> consultations) =>
        consultations.Select(c => new ConsultationRow(
            c.Id,
            c.PatientId,
            c.Date,
            c.PractitionerId,
            c.Practitioner.FullName,
            c.Reason,
            c.CausalToothNumber,
            c.Observation,
            c.PerformedActs
                .OrderBy(a => a.Id)
                .Select(a => new PerformedActRow(
                    a.Id,
                    a.ConsultationId,
                    a.DentalActId,
                    a.DentalAct.Code,
                    a.DentalAct.LabelFr,
                    a.DentalAct.LabelAr,
                    a.ToothNumber,
                    a.Fee,
                    a.DiscountAmount))
                .ToList()));

    /// <summary>
    /// Works on materialized rows, so ToCts runs in memory rather than in the translated query.
    /// </summary>
    private static ConsultationDto ToDto(ConsultationRow row) => new(
        row.Id,
        row.PatientId,
        row.Date,
        row.PractitionerId,
        row.PractitionerName,
        row.Reason,
        row.CausalToothNumber,
        row.Observation,
        row.Acts.Select(a => new PerformedActDto(
            a.Id,
            a.ConsultationId,
            a.DentalActId,
            a.DentalActCode,
            a.DentalActLabelFr,
            a.DentalActLabelAr,
            a.ToothNumber,
            ToCts(a.Fee),
            ToCts(a.DiscountAmount))).ToList());

    /// <summary>
    /// Copies only the consultation's own fields and leaves out its performed acts.
    /// </summary>
    private static ConsultationSnapshot ToSnapshot(Consultation consultation) => new(
        consultation.Date,
        consultation.PractitionerId,
        consultation.Reason,
        consultation.CausalToothNumber,
        consultation.Observation);

    private static string? Normalize(string? value)
    {
        // Example: null stays null, "  " becomes null and " ab " becomes "ab", so blank input is
        // stored as null.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Example: 12.345 times 100 is 1234.5, which rounds to 1235, and -12.345 gives -1235. An
    /// explicit decimal-to-long cast throws OverflowException beyond the long range.
    /// </summary>
    private static long ToCts(decimal amount) => (long)decimal.Round(amount * CentsPerDinar, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Dividing long by decimal yields decimal, so 1235 gives 12.35 with no loss.
    /// </summary>
    private static decimal FromCts(long amountCts) => amountCts / CentsPerDinar;

    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not doubled again.
    /// Example: 50%_a becomes 50\%\_a, for a LIKE pattern that uses backslash as its escape
    /// character.
    /// </summary>
    private static string EscapeLikePattern(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);

    // Projection limitee aux colonnes utiles a `PatientListRowDto`.
    private sealed partial record PatientListRow(
        int Id,
        string LastName,
        string FirstName,
        Gender? Gender,
        DateOnly? BirthDate,
        bool IsBirthDateEstimated,
        string? Phone,
        string? Barcode,
        decimal OutstandingBalance,
        DateTime CreatedAtUtc,
        bool HasCriticalHistory);

    /// <summary>
    /// The bodies of these partial methods are generated from the attributes. Each placeholder is
    /// filled from the parameter of the same name.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier patient {PatientId} cree (RG-M01-001/002)")]
    private partial void LogPatientCreated(int patientId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier patient {PatientId} modifie")]
    private partial void LogPatientUpdated(int patientId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier patient {PatientId} supprime (soft delete RG-M01-020) par l'utilisateur {UserId}")]
    private partial void LogPatientDeleted(int patientId, int userId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Consultation {ConsultationId} creee pour le dossier {PatientId} ({ActCount} soins)")]
    private partial void LogConsultationCreated(int consultationId, int patientId, int actCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Consultation {ConsultationId} corrigee (RG-M01-013), {ActCount} soins ajoutes")]
    private partial void LogConsultationUpdated(int consultationId, int actCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "ToothRecord {ToothRecordId} ajoute au dossier {PatientId} pour la dent {FdiNumber} (RG-M01-010)")]
    private partial void LogToothStateRecorded(int toothRecordId, int patientId, int fdiNumber);

    [LoggerMessage(Level = LogLevel.Information, Message = "Antecedent {MedicalHistoryId} ajoute au dossier {PatientId} (critique : {IsCritical})")]
    private partial void LogMedicalHistoryCreated(int medicalHistoryId, int patientId, bool isCritical);

    [LoggerMessage(Level = LogLevel.Information, Message = "Antecedent {MedicalHistoryId} supprime du dossier {PatientId}")]
    private partial void LogMedicalHistoryDeleted(int medicalHistoryId, int patientId);
}
