/*
 * Records odontogram tooth states with an audit trail, and provides helpers for identity
 * validation, age computation, default alert criticality, patient search, barcode allocation,
 * performed-act pricing and audit logging. UpdateToothStateAsync checks its inputs, reads the
 * previous state, then saves a tooth record and its audit log inside one transaction. AddAuditLog
 * only adds entities to the shared context, so nothing is stored until a later SaveChangesAsync.
 * AddPerformedActs and AuditPricingAdjustments pair lists by index, so the second must receive the
 * list the first returned, with requests in the same order.
 */
using System.Globalization;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Patients
{
    /// <summary>Module 01 — patient identity, duplicate detection and medical alerts.</summary>
    public sealed partial class PatientService : IPatientService
    {
        /// <summary>Persist the state of one tooth in the patient's odontogram.</summary>
        public async Task<PatientOperationResult<ToothStateDto>> UpdateToothStateAsync(
            int patientId,
            int fdiNumber,
            UpdateToothStateRequest request,
            PatientActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(context);

            // An invalid FDI number is rejected with ERR-M01-05 before any database access.
            if (!FdiToothNumber.IsValid(fdiNumber))
            {
                return new PatientOperationResult<ToothStateDto>(PatientOperationStatus.Invalid, null, "ERR-M01-05");
            }

            // Enum.IsDefined rejects integers cast to ToothState that have no named member; this
            // rejection carries no error code.
            if (!Enum.IsDefined(request.State))
            {
                return new PatientOperationResult<ToothStateDto>(PatientOperationStatus.Invalid, null);
            }

            var exists = await _db.Patients.AnyAsync(p => p.Id == patientId, cancellationToken);
            if (!exists)
            {
                return new PatientOperationResult<ToothStateDto>(PatientOperationStatus.NotFound, null);
            }

            // A supplied consultation must belong to this patient; one that belongs to another
            // patient reports NotFound, the same as a missing one.
            if (request.ConsultationId is { } consultationId)
            {
                var belongsToPatient = await _db.Consultations.AnyAsync(
                    c => c.Id == consultationId && c.PatientId == patientId, cancellationToken);
                if (!belongsToPatient)
                {
                    return new PatientOperationResult<ToothStateDto>(PatientOperationStatus.NotFound, null);
                }
            }

            // The previous state is read before the new record is added, so the audit before-value
            // is not the new state; with no history it is Healthy.
            var previousState = await ReadCurrentToothStateAsync(patientId, fdiNumber, cancellationToken);

            // RecordedAt stores local wall-clock time with its Kind cleared, while CreatedAtUtc
            // keeps UTC.
            var recordedAt = DateTime.SpecifyKind(_clock.LocalNow, DateTimeKind.Unspecified);
            var record = new ToothRecord
            {
                PatientId = patientId,
                FdiNumber = fdiNumber,
                State = request.State,
                ConsultationId = request.ConsultationId,
                RecordedAt = recordedAt,
                CreatedAtUtc = _clock.UtcNow,
                CreatedByUserId = context.UserId,
            };

            // The record and its audit entry commit or roll back together; disposing an
            // uncommitted transaction on an exception discards both.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

            _db.ToothRecords.Add(record);
            // This first save is needed so record.Id holds the database key before the audit log
            // references it.
            await _db.SaveChangesAsync(cancellationToken);

            AddAuditLog(
                nameof(ToothRecord),
                record.Id,
                UpdateAction,
                context,
                JsonSerializer.Serialize(new ToothStateSnapshot(fdiNumber, previousState), AuditJsonOptions),
                JsonSerializer.Serialize(new ToothStateSnapshot(fdiNumber, request.State), AuditJsonOptions));
            await _db.SaveChangesAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);

            LogToothStateRecorded(record.Id, patientId, fdiNumber);

            // Labels are loaded after the commit; GetValueOrDefault yields null when the tooth has
            // no act label.
            var lastActs = await LoadLastActLabelsAsync(patientId, cancellationToken);
            var dto = new ToothStateDto(fdiNumber, request.State, recordedAt,
                lastActs.GetValueOrDefault(fdiNumber));
            return new PatientOperationResult<ToothStateDto>(PatientOperationStatus.Success, dto);
        }

        /// <summary>Compute age in whole years between birth date and today.</summary>
        public static int? ComputeAgeYears(DateOnly? birthDate, DateOnly today)
        {
            if (birthDate is not { } birth)
            {
                return null;
            }

            // Example: birth 2000-06-15, today 2024-06-14 gives 24 years, but 2000-06-15 is after
            // today.AddYears(-24) = 2000-06-14, so the result is 23. A 29 February birthday counts
            // from 1 March in non-leap years.
            var years = today.Year - birth.Year;
            if (birth > today.AddYears(-years))
            {
                years--;
            }

            // A birth date after today would give a negative count, so the result is clamped to 0.
            return years < 0 ? 0 : years;
        }

        /// <summary>Alerts raised automatically from specific medical-history entries.</summary>
        public static bool IsCriticalByDefault(MedicalHistoryType type)
        {
            return type switch
            {
                MedicalHistoryType.Allergy or
                MedicalHistoryType.CardiacDisease or
                MedicalHistoryType.Diabetes or
                MedicalHistoryType.Anticoagulant or
                MedicalHistoryType.Pregnancy or
                MedicalHistoryType.Epilepsy => true,
                _ => false,
            };
        }

        /// <summary>Validate the identity fields of a patient; returns an error code or null.</summary>
        public static string? ValidateIdentity(
            string? lastName, string? firstName, string? phone, DateOnly? birthDate, int? ageYears, DateOnly today)
        {
            // Checks run in a fixed order and the first failure wins, e.g. a blank last name with
            // a bad phone returns ERR-M01-01.
            if (string.IsNullOrWhiteSpace(lastName))
            {
                return "ERR-M01-01";
            }

            if (string.IsNullOrWhiteSpace(firstName))
            {
                return "ERR-M01-02";
            }

            if (string.IsNullOrWhiteSpace(phone))
            {
                return "ERR-M01-03";
            }

            if (!IsValidPhone(phone))
            {
                return "ERR-M01-04";
            }

            // Birth date and age are each checked only when present, and they are not compared
            // with each other.
            if (birthDate is { } birth && birth > today)
            {
                return "ERR-M01-06";
            }

            // Both bounds are inclusive: 0 and MaxAgeYears are accepted.
            if (ageYears is { } age && (age < 0 || age > MaxAgeYears))
            {
                return "ERR-M01-07";
            }

            return null;
        }

        private static bool IsValidPhone(string phone)
        {
            // Only digits and whitespace are allowed, so "+" or "-" rejects the phone. Example:
            // "06 12 34 56 78" has 10 digits and passes if MaxPhoneDigits is at least 10.
            // char.IsDigit also counts non-ASCII decimal digits.
            var digits = 0;
            foreach (var ch in phone)
            {
                if (char.IsDigit(ch))
                {
                    digits++;
                }
                else if (!char.IsWhiteSpace(ch))
                {
                    return false;
                }
            }

            return digits >= 8 && digits <= MaxPhoneDigits;
        }

        private (DateOnly? BirthDate, bool ApproximateFromAge) ResolveBirthDate(DateOnly? birthDate, int? ageYears)
        {
            // An exact date takes precedence over an age. An age gives 1 January of the current
            // year minus that age, flagged as approximate; e.g. age 30 in 2024 gives 1994-01-01.
            if (birthDate is { } exact)
            {
                return (exact, false);
            }

            if (ageYears is { } age)
            {
                return (new DateOnly(_clock.Today.Year - age, 1, 1), true);
            }

            return (null, false);
        }

        private static IQueryable<Patient> ApplySearchFilter(IQueryable<Patient> patients, string? query)
        {
            // A null, empty or whitespace-only query returns the input unfiltered.
            var term = query?.Trim();
            if (string.IsNullOrEmpty(term))
            {
                return patients;
            }

            var escaped = EscapeLikePattern(term);
            if (term.StartsWith(BarcodePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Barcodes are system generated (P-000001): case-insensitive exact match.
                return patients.Where(p => EF.Functions.ILike(p.Barcode, escaped));
            }

            // Escape the user input before embedding it so a literal % or _ is not
            // reinterpreted as a wildcard.
            var contains = $"%{escaped}%";
            // Name and notes matches are contains matches, with accents removed on both sides. The
            // phone is matched as a prefix without accent removal. The combined "LastName
            // FirstName" pattern lets a query with both names in that order match.
            var startsWith = $"{escaped}%";
            return patients.Where(p =>
                EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.LastName), SelvoMexDbFunctions.Unaccent(contains)) ||
                EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.FirstName), SelvoMexDbFunctions.Unaccent(contains)) ||
                EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.LastName + " " + p.FirstName), SelvoMexDbFunctions.Unaccent(contains)) ||
                EF.Functions.ILike(p.Phone, startsWith) ||
                (p.Notes != null && EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.Notes), SelvoMexDbFunctions.Unaccent(contains))));
        }

        /// <summary>Allocate the next sequential client barcode P-000001, P-000002...</summary>
        private async Task<string> AllocateBarcodeAsync(CancellationToken cancellationToken)
        {
            // Lock the row for the whole transaction (SELECT ... FOR UPDATE) so concurrent
            // registrations serialise and cannot allocate the same number.
            await _db.Database.ExecuteSqlAsync(
                $"""
                SELECT 1 FROM "Sequence"
                WHERE "Code" = {PatientSequenceCode} AND "Year" = {0}
                FOR UPDATE
                """,
                cancellationToken);
            // The row is read after the lock. If it does not exist, it is created with NextNumber
            // 1, so the first barcode uses number 1.
            var sequence = await _db.Sequences.FirstOrDefaultAsync(
                s => s.Code == PatientSequenceCode && s.Year == 0, cancellationToken);
            if (sequence is null)
            {
                sequence = new Sequence { Code = PatientSequenceCode, Year = 0, NextNumber = 1 };
                _db.Sequences.Add(sequence);
            }

            // Example: NextNumber 42 yields BarcodePrefix plus 42 formatted with
            // BarcodeNumberFormat, and NextNumber becomes 43. The increment is stored only by the
            // caller's next SaveChangesAsync.
            var number = sequence.NextNumber;
            sequence.NextNumber++;
            return BarcodePrefix + number.ToString(BarcodeNumberFormat, CultureInfo.InvariantCulture);
        }

        private static List<PerformedAct> AddPerformedActs(
            Consultation consultation,
            IReadOnlyList<CreatePerformedActRequest> acts,
            Dictionary<int, long> catalogPricesCts,
            PatientActionContext context,
            DateTime now)
        {
            // Each act goes into the consultation's collection, so it is inserted with the
            // consultation. It also goes into the returned list in request order.
            var performedActs = new List<PerformedAct>(acts.Count);
            foreach (var act in acts)
            {
                var performedAct = new PerformedAct
                {
                    DentalActId = act.DentalActId,
                    ToothNumber = act.ToothNumber,
                    Fee = FromCts(act.FeeCts ?? catalogPricesCts[act.DentalActId]),
                    DiscountAmount = FromCts(act.DiscountAmountCts),
                    CreatedAtUtc = now,
                    CreatedByUserId = context.UserId,
                };
                consultation.PerformedActs.Add(performedAct);
                performedActs.Add(performedAct);
            }

            return performedActs;
        }

        private void AuditPricingAdjustments(
            List<PerformedAct> performedActs,
            IReadOnlyList<CreatePerformedActRequest> acts,
            Dictionary<int, long> catalogPricesCts,
            PatientActionContext context)
        {
            // Index i pairs performedActs[i] with acts[i]. Call this after the acts are saved so
            // performedAct.Id holds their keys.
            for (var i = 0; i < performedActs.Count; i++)
            {
                var performedAct = performedActs[i];
                var catalogFeeCts = catalogPricesCts[acts[i].DentalActId];
                var feeCts = ToCts(performedAct.Fee);
                var discountCts = ToCts(performedAct.DiscountAmount);
                // Example: catalog 5000, fee 4500, discount 0 is logged as before (5000, 0) and
                // after (4500, 0). A fee equal to the catalog price with no discount is skipped.
                if (feeCts == catalogFeeCts && discountCts == 0)
                {
                    continue;
                }

                AddAuditLog(nameof(PerformedAct), performedAct.Id, DiscountAction, context,
                    JsonSerializer.Serialize(new ActPricingSnapshot(catalogFeeCts, 0), AuditJsonOptions),
                    JsonSerializer.Serialize(new ActPricingSnapshot(feeCts, discountCts), AuditJsonOptions));
            }
        }

        private void AddAuditLog(string entity, int entityId, string action, PatientActionContext context, string? oldValue, string? newValue)
        {
            // The entry is only added to the context; the caller's SaveChangesAsync persists it.
            // EntityId is stored as an invariant-culture string.
            _db.AuditLogs.Add(new AuditLog
            {
                EntityType = entity,
                EntityId = entityId.ToString(CultureInfo.InvariantCulture),
                Action = action,
                BeforeJson = oldValue,
                AfterJson = newValue,
                UserId = context.UserId,
                WorkstationId = context.WorkstationId.ToString(),
                OccurredAtUtc = _clock.UtcNow,
            });
        }

        private async Task<ToothState> ReadCurrentToothStateAsync(
            int patientId, int fdiNumber, CancellationToken cancellationToken)
        {
            // The latest record wins by RecordedAt, with ties broken by the higher Id. The
            // nullable cast makes an empty result null rather than the enum's default value.
            var current = await _db.ToothRecords
                .AsNoTracking()
                .Where(t => t.PatientId == patientId && t.FdiNumber == fdiNumber)
                .OrderByDescending(t => t.RecordedAt)
                .ThenByDescending(t => t.Id)
                .Select(t => (ToothState?)t.State)
                .FirstOrDefaultAsync(cancellationToken);

            return current ?? ToothState.Healthy;
        }

        private async Task<ConsultationDto?> LoadConsultationAsync(int consultationId, CancellationToken cancellationToken)
        {
            // The projection runs untracked; when no consultation has this id the method returns
            // null.
            var consultation = await ProjectConsultations(
                    _db.Consultations
                        .Where(c => c.Id == consultationId)
                        .AsNoTracking())
                .FirstOrDefaultAsync(cancellationToken);

            return consultation is null ? null : ToDto(consultation);
        }
    }
}
