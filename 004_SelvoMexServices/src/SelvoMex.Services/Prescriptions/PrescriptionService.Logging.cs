/*
 * Support members of the prescription service partial class. A static helper copies a dose
 * calculator rule's nine settings, including its active flag, into a DoseRuleSnapshot. A block of
 * LoggerMessage partial methods gives each prescription, medication, dose rule and template event
 * a fixed level and message template, and the logging source generator writes their bodies. One
 * shared web-default JSON options instance and two nested records for alert lines and retained
 * history entries complete the file.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Implementation du Module 04 : ordonnances et lignes, referentiel medicamenteux avec regles
/// de dose, ordonnances type, et alertes d'allergie et d'interactions medicamenteuses
/// (RG-M04-016/017/018).
/// </summary>
public sealed partial class PrescriptionService : IPrescriptionService
{

    /// <summary>
    /// Figee de la configuration d'une regle de dose : concentration, bornes de poids,
    /// posologie, nombre de prises, dose quotidienne max, notes et etat d'activation.
    /// </summary>
    private static DoseRuleSnapshot ToSnapshot(DoseCalculatorRule rule) => new(
        rule.ConcentrationMgPerMl,
        rule.MinWeightKg,
        rule.MaxWeightKg,
        rule.MgPerKgPerDayMin,
        rule.MgPerKgPerDayMax,
        rule.DosesPerDay,
        rule.MaxMgPerDay,
        rule.Notes,
        rule.IsActive);

    #region Logging

    /// <summary>
    /// Each placeholder in the template binds to the parameter of the same name, so renaming one
    /// side alone makes the generator report an error; the line count is logged alongside the new
    /// prescription and patient ids.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} creee pour le dossier {PatientId} ({LineCount} lignes, RG-M04-004)")]
    private partial void LogPrescriptionCreated(int prescriptionId, int patientId, int lineCount);

    /// <summary>
    /// Takes no patient id, unlike the creation log, only the prescription and its new line count.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} modifiee ({LineCount} lignes, RG-M04-005)")]
    private partial void LogPrescriptionUpdated(int prescriptionId, int lineCount);

    /// <summary>
    /// Logs two separate counts: blocking alerts that were confirmed and interaction warnings that
    /// were only signalled.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} : {BlockingCount} alertes bloquantes confirmees, {WarningCount} interactions signalees (RG-M04-016/017)")]
    private partial void LogAlertsRaised(int prescriptionId, int blockingCount, int warningCount);

    /// <summary>
    /// Warning level because the save is refused, and it takes only the patient id since no
    /// prescription id is passed in.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Enregistrement refuse pour le dossier {PatientId} : {BlockingCount} alertes d'allergie non confirmees (ERR-M04-10)")]
    private partial void LogAllergyBlocked(int patientId, int blockingCount);

    /// <summary>
    /// A refused edit on a printed prescription is logged at Information, not Warning, unlike the
    /// allergy refusal above.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} verrouillee par son impression : modification refusee (ERR-M04-09)")]
    private partial void LogPrescriptionLocked(int prescriptionId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Medicament personnalise {MedicationId} ajoute au referentiel par l'utilisateur {UserId} (RG-M04-007)")]
    private partial void LogMedicationCreated(int medicationId, int userId);

    /// <summary>
    /// Logged when an addition matching an existing medication reactivates it instead of being
    /// refused as a duplicate; only the medication id is recorded, not the user.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Medicament {MedicationId} reactive au lieu d'etre refuse en doublon (RG-M04-007)")]
    private partial void LogMedicationReactivated(int medicationId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Medicament {MedicationId} desactive par l'utilisateur {UserId} (RG-M04-008)")]
    private partial void LogMedicationDeactivated(int medicationId, int userId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Regle de dose {DoseCalculatorRuleId} modifiee par l'utilisateur {UserId} (RG-M04-021, audit DoseRuleChange)")]
    private partial void LogDoseRuleUpdated(int doseCalculatorRuleId, int userId);

    /// <summary>
    /// Warning with only the rule id; the message states that no dose calculation is served for
    /// that rule.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Regle de dose {DoseCalculatorRuleId} incoherente : aucun calcul servi (RG-M04-021)")]
    private partial void LogDoseRuleIncoherent(int doseCalculatorRuleId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance type {PrescriptionTemplateId} creee ({LineCount} lignes, RG-M04-019)")]
    private partial void LogTemplateCreated(int prescriptionTemplateId, int lineCount);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance type {PrescriptionTemplateId} modifiee ({LineCount} lignes, RG-M04-019)")]
    private partial void LogTemplateUpdated(int prescriptionTemplateId, int lineCount);

    /// <summary>
    /// Separate from the plain update log so a reactivation that also refills the lines can be told
    /// apart, with the refilled line count.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance type {PrescriptionTemplateId} reactivee et re-remplie ({LineCount} lignes, RG-M04-019)")]
    private partial void LogTemplateReactivated(int prescriptionTemplateId, int lineCount);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance type {PrescriptionTemplateId} desactivee par l'utilisateur {UserId}")]
    private partial void LogTemplateDeactivated(int prescriptionTemplateId, int userId);

    /// <summary>
    /// Debug level, so it is dropped wherever the minimum level is Information or higher; it is
    /// keyed to the template and the patient, not to a prescription.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Ordonnance type {PrescriptionTemplateId} appliquee au dossier {PatientId} : {BlockingCount} alertes bloquantes, {WarningCount} interactions (RG-M04-018)")]
    private partial void LogTemplateApplied(int prescriptionTemplateId, int patientId, int blockingCount, int warningCount);

    #endregion

    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading; one static
    /// instance lets the serializer reuse the type metadata it caches per options object.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Ligne d'ordonnance portant une alerte (RG-M04-016/017).</summary>
    public sealed record AlertLine(int Index, int? MedicationId, string Label, string? Inn, string? AllergyFamily);

    /// <summary>Antecedent du dossier retenu pour les alertes (RG-M04-016/017).</summary>
    public sealed record AlertHistory(int Id, MedicalHistoryType Type, string Label);
}
