/*
 * Builds the read-only pieces that document payloads are assembled from and handles the plumbing
 * around stored documents. A document's source id is mapped to its patient, and patient,
 * prescription and consultation entities are turned into display strings and ages. Parameters are
 * round-tripped through JSON with the shared PayloadJsonOptions, and archived PDF paths are
 * confined under the configured storage root. Audit rows are queued on the same database context
 * as the document work, so they are persisted only when that context is saved.
 */
using System.Globalization;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Stock;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace SelvoMex.Services.Documents;

/// <inheritdoc cref="IDocumentService" />
public sealed partial class DocumentService : IDocumentService
{
    // ---- Sources de données (projections lecture seule) -------------------

    /// <summary>Patient d'une source documentaire non catalogée.</summary>
    private async Task<int?> ResolvePatientIdAsync(DocumentType type, int sourceId, CancellationToken cancellationToken)
    {
        // For care sheets and debtor statements the source id already is the patient id. The other
        // listed types query their own table, and the projection to int? makes a missing row yield
        // null instead of 0. Unlisted types yield null.
        return type switch
        {
            DocumentType.CareSheet or DocumentType.DebtorStatement => sourceId,
            DocumentType.PaymentTicket
                => await _db.Payments.AsNoTracking()
                    .Where(p => p.Id == sourceId)
                    .Select(p => (int?)p.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.Prescription
                => await _db.Prescriptions.AsNoTracking()
                    .Where(p => p.Id == sourceId)
                    .Select(p => (int?)p.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.AppointmentTicket
                => await _db.Appointments.AsNoTracking()
                    .Where(a => a.Id == sourceId)
                    .Select(a => (int?)a.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.MedicalCertificate
                => await _db.Consultations.AsNoTracking()
                    .Where(c => c.Id == sourceId)
                    .Select(c => (int?)c.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.Quote
                => await _db.Quotes.AsNoTracking()
                    .Where(q => q.Id == sourceId)
                    .Select(q => (int?)q.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.Invoice
                => await _db.Invoices.AsNoTracking()
                    .Where(i => i.Id == sourceId)
                    .Select(i => (int?)i.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            DocumentType.WorkOrder
                => await _db.WorkOrders.AsNoTracking()
                    .Where(w => w.Id == sourceId)
                    .Select(w => (int?)w.PatientId)
                    .FirstOrDefaultAsync(cancellationToken),
            _ => null,
        };
    }

    // ---- Assemblage des charges de source ---------------------------------

    /// <summary>
    /// Destinataire du document : nom complet, code-barres et âge à la date donnée
    /// (en années, complété des mois avant le premier anniversaire).
    /// </summary>
    internal static DocumentPatientDto BuildPatientCore(Patient patient, DateOnly today)
    {
        // Both stay null when no birth date is recorded, and months are only filled in for
        // children under one year.
        int? ageYears = null;
        int? ageMonths = null;
        if (patient.BirthDate is { } birth)
        {
            ageYears = today.Year - birth.Year;
            // Subtract one year when this year's birthday hasn't been reached yet, e.g. born
            // 2024-03-20, today 2025-02-10: 2025-2024 = 1, and 2024-03-20 is after 2024-02-10, so
            // the age is 0.
            if (birth > today.AddYears(-ageYears.Value))
            {
                ageYears -= 1;
            }
            if (ageYears == 0)
            {
                // Continuing the example: (1 × 12) + 2 − 3 = 11 calendar months.
                ageMonths = ((today.Year - birth.Year) * 12 + today.Month - birth.Month);
                // The day 10 is before the 20th, so the last month isn't complete and the age
                // becomes 10 months.
                if (today.Day < birth.Day)
                {
                    ageMonths -= 1;
                }
                // Clamps to zero so a birth date after today doesn't produce a negative month
                // count.
                ageMonths = Math.Max(0, ageMonths.Value);
            }
        }
        return new DocumentPatientDto(
            patient.FirstName + " " + patient.LastName,
            patient.Barcode,
            ageYears,
            ageMonths);
    }

    /// <summary>Destinataire exposé par l'aperçu : âge mesuré à la date du jour.</summary>
    private DocumentPatientDto BuildPatient(Patient patient) =>
        BuildPatientCore(patient, _clock.Today);

    /// <summary>Libellé complet d'une ligne d'ordonnance (médicament ou saisie libre).</summary>
    private static string ComposeMedicationLabel(PrescriptionLine line)
    {
        var medication = line.Medication;
        if (medication is null)
        {
            // A line with no catalogued medication shows its free text, or an empty label when
            // that is also null.
            return line.FreeText ?? string.Empty;
        }
        // The commercial name always comes first, and blank strength or form values are skipped,
        // e.g. "Amoxicilline", "500 mg", "gélule" gives "Amoxicilline — 500 mg — gélule".
        var parts = new List<string>(3) { medication.CommercialName };
        if (!string.IsNullOrWhiteSpace(medication.Strength))
        {
            parts.Add(medication.Strength);
        }
        if (!string.IsNullOrWhiteSpace(medication.Form))
        {
            parts.Add(medication.Form);
        }
        return string.Join(" — ", parts);
    }

    /// <summary>Identité du prescripteur : nom + spécialité.</summary>
    private static string ComposePractitionerLine(Practitioner practitioner)
    {
        // The dash and specialty are dropped when the specialty is blank, so there is no dangling
        // separator.
        return string.IsNullOrWhiteSpace(practitioner.Specialty)
            ? practitioner.FullName
            : practitioner.FullName + " — " + practitioner.Specialty;
    }

    /// <summary>
    /// Heures d'un bon d'entrée de soins : l'arrivée telle que saisie à l'accueil
    /// (repli 9 h), la sortie au solde des actes (repli trente minutes).
    /// </summary>
    private static TimeOnly DefaultStartTime(Consultation consultation)
    {
        var queue = consultation.WaitingQueueEntry;
        // Only the time of day of the arrival is kept, and the date part is discarded.
        return queue is null ? new TimeOnly(9, 0) : TimeOnly.FromDateTime(queue.ArrivalAt);
    }

    private static TimeOnly DefaultEndTime(Consultation consultation, TimeOnly start)
    {
        var done = consultation.WaitingQueueEntry?.DoneAt;
        if (done is not null)
        {
            var end = TimeOnly.FromDateTime(done.Value);
            // A completion time that isn't after the start is ignored. This covers a zero-length
            // visit or a timestamp that came out earlier.
            if (end > start)
            {
                return end;
            }
        }
        // TimeOnly arithmetic wraps past midnight, so a start of 23:50 gives 00:20.
        return start.AddMinutes(30);
    }

    private static string? WriteParameters(DocumentParametersDto? parameters)
    {
        // Absent parameters are stored as a null payload rather than the JSON literal null.
        return parameters is null ? null : JsonSerializer.Serialize(parameters, PayloadJsonOptions);
    }

    /// <summary>Corps structuré exposé par le payload : paramètres rejoués fidèlement.</summary>
    private static DocumentParametersDto? ReadParameters(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }
        try
        {
            // Uses the same options as WriteParameters so stored payloads read back with identical
            // naming and converters.
            return JsonSerializer.Deserialize<DocumentParametersDto>(payloadJson, PayloadJsonOptions);
        }
        catch (JsonException)
        {
            // A malformed payload reads as "no parameters" instead of failing the caller.
            return null;
        }
    }

    /// <summary>PDF conservé : chemin confiné au répertoire des documents.</summary>
    private bool TryResolveStoragePath(string relativePath, out string fullPath)
    {
        var root = Path.GetFullPath(_options.StorageDirectory);
        // GetFullPath resolves ".." segments before the check. If relativePath is itself rooted,
        // Combine returns it unchanged, and the prefix test then rejects it unless it lies under
        // the root.
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        // A case-insensitive comparison, so a root differing only in letter case still matches.
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            fullPath = string.Empty;
            return false;
        }
        fullPath = candidate;
        return true;
    }

    private void AddAudit(string entityType, int entityId, string action, DocumentActionContext context)
    {
        // Only adds the row to the context. It is written when the caller saves, together with the
        // document changes.
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow,
        });
    }

    /// <summary>
    /// A success result carries the payload, and both trailing slots are null.
    /// </summary>
    private static DocumentOperationResult<DocumentPayloadDto> Ok(DocumentPayloadDto payload) =>
        new(DocumentOperationStatus.Success, payload, null, null);

    // ---- Journal -----------------------------------------------------------
    [Microsoft.Extensions.Logging.LoggerMessage(EventId = 5001, Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Document {Type} emis, ligne {DocumentId}, numero {Number}.")]
    private partial void LogDocumentEmitted(DocumentType type, int documentId, string number);

    /// <summary>
    /// Logged once a generated PDF has been stored for the document.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(EventId = 5002, Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "PDF archive pour le document {DocumentId}.")]
    private partial void LogArchiveStored(int documentId);

    /// <summary>
    /// Logged at warning level when the archived PDF can't be used and the document is rebuilt from
    /// its source data.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(EventId = 5003, Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "PDF archive introuvable pour le document {DocumentId} : regeneration depuis la source.")]
    private partial void LogArchiveUnavailable(int documentId);
}
