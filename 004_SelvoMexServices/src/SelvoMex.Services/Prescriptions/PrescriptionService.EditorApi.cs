/*
 * Implements the prescription editor operations: paged listing, loading for view or edit, allergy
 * and availability alert checks, create, update, delete, templates built from a consultation or a
 * patient's last prescription, and weight-based dose calculation. Create and update run the same
 * gate in order: practitioner check, optional consultation match, line preparation through
 * PrepareLines, then alerts through AlertsForPreparedAsync. Blocking alerts stop the save, and
 * warnings need the request's Acknowledged flag. Writes run inside one unit-of-work transaction,
 * and domain events, dose audit entries and snapshots are published only after the transaction
 * returns.
 */
using System.Text;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Clinics;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Results;
using SelvoMex.Exceptions;
using Medical.Domain.Messaging;
using Medical.Domain.Messaging.Events;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    public async Task<PagedResult<PrescriptionListItemDto>> GetListAsync(
        PrescriptionListQuery query, CancellationToken cancellationToken)
    {
        // The repository applies the query's filters and paging; this method only reshapes rows
        // and derives the next cursor.
        var result = await _repository.GetListAsync(query, cancellationToken);

        var dtos = result.Items.Select(static r => new PrescriptionListItemDto(
            r.Id,
            r.Number,
            r.PatientId,
            FullName(r.LastName, r.FirstName),
            r.PractitionerId,
            r.PractitionerName,
            r.IssuedDate,
            r.Language,
            r.LineCount,
            r.IsPrinted)).ToList();

        // A full page is taken to mean more rows may follow, so the cursor encodes the last row's
        // id. For example, with page size 20, 20 rows give a cursor and 13 rows give null.
        var nextCursor = dtos.Count == result.PageSize
            ? PrescriptionListCursor.Encode(result.Items[^1].Id)
            : null;

        return new PagedResult<PrescriptionListItemDto>(
            dtos, result.PageSize, result.PreviousCursor, nextCursor);
    }

    public async Task<PrescriptionLoadResult> LoadAsync(int id, CancellationToken cancellationToken)
    {
        var row = await _repository.GetDetailAsync(id, cancellationToken);
        if (row is null)
            return new PrescriptionLoadResult.NotFound();

        // Plain read path; LoadForEditAsync reuses the same mapping and then narrows it to the
        // editable fields.
        var detail = ToDetailDto(row);
        return PrescriptionLoadResult.Ok(detail);
    }

    public async Task<PrescriptionLoadResult> LoadForEditAsync(int id, CancellationToken cancellationToken)
    {
        var row = await _repository.GetDetailAsync(id, cancellationToken);
        if (row is null)
            return new PrescriptionLoadResult.NotFound();

        var detail = ToDetailDto(row);
        // The editable shape drops PractitionerName and IsPrinted from the detail, keeping only
        // fields the editor sends back.
        var editable = new PrescriptionEditableDto(
            detail.Id,
            detail.Number,
            detail.PatientId,
            detail.PatientDisplayName,
            detail.PractitionerId,
            detail.ConsultationId,
            detail.IssuedDate,
            detail.PatientWeightKg,
            detail.Language,
            detail.Notes,
            detail.Lines);
        return PrescriptionLoadResult.Ok(editable);
    }

    public async Task<PrescriptionAlertCheckResult> CheckAlertsAsync(
        PrescriptionAlertCheckRequest request, CancellationToken cancellationToken)
    {
        // No patient id is passed here, so allergy history is resolved from the first line's
        // consultation, if any.
        var set = await AlertsForLinesAsync(request.Lines, cancellationToken);
        var mapped = set.Lines.Select(static l => MapAlert(l)).ToList();
        return new PrescriptionAlertCheckResult(mapped);
    }

    public async Task<PrescriptionSaveResult> CreateAsync(
        PrescriptionCreateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Each check returns a user-facing message or null, and the first failure ends the save
        // before anything is written.
        var practitionerErr = await EnsurePractitionerExistsAsync(request.PractitionerId, cancellationToken);
        if (practitionerErr is not null)
            return new PrescriptionSaveResult.Failed(practitionerErr);

        // The consultation must belong to the same patient and practitioner as the request.
        if (request.ConsultationId is { } consultationId)
        {
            var consultationErr = await EnsureConsultationMatchesAsync(
                consultationId, request.PatientId, request.PractitionerId, cancellationToken);
            if (consultationErr is not null)
                return new PrescriptionSaveResult.Failed(consultationErr);
        }

        // allowEmpty is false, so the count, duplicate-medication and non-empty rules in
        // PrepareLines all apply.
        var linePrepError = PrepareLines(request.Lines, allowEmpty: false, out var preparedLines);
        if (linePrepError is not null)
            return new PrescriptionSaveResult.Failed(linePrepError);

        // Alerts are computed from the prepared (trimmed, blank-free) lines, not from the raw
        // request.
        var alerts = await AlertsForPreparedAsync(preparedLines!, request.PatientId, cancellationToken);
        if (alerts.HasBlockingAlerts)
            return new PrescriptionSaveResult.BlockedByAlerts(alerts.Lines.Select(static l => MapAlert(l)).ToList());

        if (alerts.HasWarnings)
        {
            // Warnings are returned to the caller first, and the save proceeds only when they
            // resend with Acknowledged set.
            if (!request.Acknowledged)
                return new PrescriptionSaveResult.RequiresAcknowledgment(
                    alerts.Lines.Select(static l => MapAlert(l)).ToList());

            // Overrides are rebuilt from the server-computed warning lines and replace whatever
            // the request carried. Without warnings, the request's overrides are stored as sent.
            var overrides = alerts.Lines
                .Where(static l => l.Severity == SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Warning)
                .Select(MapOverride)
                .ToList();
            request = request with { AllergyOverrides = overrides };
        }

        // The number is allocated before, and outside, the transaction that inserts the
        // prescription.
        var number = await _repository.AllocateNumberAsync(request.IssuedDate, cancellationToken);
        var entity = BuildEntity(number, request, preparedLines!);
        // Taken from the unsaved entity so the dose audit reflects exactly the lines being
        // created.
        var createSnapshot = SnapshotFrom(entity);

        // Insert and override rows commit or fail together.
        await _unitOfWork.ExecuteInTransactionAsync(async ct =>
        {
            await _repository.AddAsync(entity, ct);
            await _repository.ReplaceAllergyOverridesAsync(entity, request.AllergyOverrides, ct);
        }, cancellationToken);

        // Captured into a local so the event factory reads the value the entity held after saving.
        var consultationIdAfter = entity.ConsultationId;
        // The event is passed as a factory and published only after the transaction has completed
        // without throwing.
        await PublishAfterSuccessAsync(
            () => PreparationDomainEvent.ObservedCreate(
                PreparationResourceNames.Prescription.Value,
                entity.Id.ToString(),
                PreparationStage.Created,
                OccurredAtUtc(),
                new PreparationEventProperties(
                    PatientId: request.PatientId,
                    Status: PreparationStatus.Created.ToString(),
                    ConsultationId: consultationIdAfter,
                    PatientDisplayName: null,
                    PatientSex: null,
                    DateOfBirth: null,
                    BirthWeightGrams: null,
                    AgeAtFirstContactDays: null,
                    FirstContactLocalDate: null)),
            OccurredAtUtc(),
            $"prescription {entity.Id}",
            cancellationToken);

        PublishDoseAuditForRequest(PreparationActionNames.Create, createSnapshot);
        return new PrescriptionSaveResult.Ok(entity.Id);
    }

    public async Task<PrescriptionSaveResult> UpdateAsync(
        int id, PrescriptionUpdateRequest request, CancellationToken cancellationToken)
    {
        // A tracked entity is loaded so the property assignments below are saved by UpdateAsync.
        var existing = await _repository.GetTrackedAsync(id, cancellationToken);
        if (existing is null)
            return new PrescriptionSaveResult.Missing();

        var practitionerErr = await EnsurePractitionerExistsAsync(request.PractitionerId, cancellationToken);
        if (practitionerErr is not null)
            return new PrescriptionSaveResult.Failed(practitionerErr);

        if (request.ConsultationId is { } consultationId)
        {
            // The patient comes from the stored prescription, not the request, so an update cannot
            // move a prescription to another patient.
            var consultationErr = await EnsureConsultationMatchesAsync(
                consultationId, existing.PatientId, request.PractitionerId, cancellationToken);
            if (consultationErr is not null)
                return new PrescriptionSaveResult.Failed(consultationErr);
        }

        var linePrepError = PrepareLines(request.Lines, allowEmpty: false, out var preparedLines);
        if (linePrepError is not null)
            return new PrescriptionSaveResult.Failed(linePrepError);

        var alerts = await AlertsForPreparedAsync(preparedLines!, existing.PatientId, cancellationToken);
        if (alerts.HasBlockingAlerts)
            return new PrescriptionSaveResult.BlockedByAlerts(alerts.Lines.Select(static l => MapAlert(l)).ToList());

        if (alerts.HasWarnings)
        {
            if (!request.Acknowledged)
                return new PrescriptionSaveResult.RequiresAcknowledgment(
                    alerts.Lines.Select(static l => MapAlert(l)).ToList());

            var overrides = alerts.Lines
                .Where(static l => l.Severity == SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Warning)
                .Select(MapOverride)
                .ToList();
            request = request with { AllergyOverrides = overrides };
        }

        // Both values must be captured before the assignments below mutate the entity; afterwards
        // they would equal the new state.
        var before = existing.IsPrinted;
        var priorSnapshot = SnapshotFrom(existing);

        existing.PractitionerId = request.PractitionerId;
        existing.ConsultationId = request.ConsultationId;
        existing.IssuedDate = request.IssuedDate;
        existing.PatientWeightKg = request.PatientWeightKg;
        existing.Language = request.Language;
        existing.Notes = TrimOrNull(request.Notes);
        // IsPrinted is taken from the request, unlike create, where BuildEntity leaves it unset.
        existing.IsPrinted = request.IsPrinted;

        await _unitOfWork.ExecuteInTransactionAsync(async ct =>
        {
            await _repository.UpdateAsync(existing, ct);
            // Lines are replaced as a whole set instead of being diffed against the stored ones.
            await _repository.ReplaceLinesAsync(existing, preparedLines!, ct);
            await _repository.ReplaceAllergyOverridesAsync(existing, request.AllergyOverrides, ct);
        }, cancellationToken);

        // The printed-stage event fires whenever the flag differs from its prior value, in either
        // direction.
        if (before != request.IsPrinted)
        {
            await PublishAfterSuccessAsync(
                () => PreparationDomainEvent.ObservedTransition(
                    PreparationResourceNames.Prescription.Value,
                    existing.Id.ToString(),
                    PreparationStage.Printed,
                    OccurredAtUtc(),
                    new PreparationEventProperties(
                        PatientId: existing.PatientId,
                        Status: PreparationStatus.Printed.ToString(),
                        ConsultationId: existing.ConsultationId,
                        PatientDisplayName: null,
                        PatientSex: null,
                        DateOfBirth: null,
                        BirthWeightGrams: null,
                        AgeAtFirstContactDays: null,
                        FirstContactLocalDate: null)),
                OccurredAtUtc(),
                $"prescription {existing.Id}",
                cancellationToken);
        }

        PublishDoseAuditForRequest(PreparationActionNames.Update, SnapshotFrom(existing));

        // A snapshot is published only when the state after the edit does not equal the state
        // captured before it.
        if (!priorSnapshot.Equals(SnapshotFrom(existing)))
            PublishSnapshot(existing, PreparationActionNames.Update);

        return new PrescriptionSaveResult.Ok(existing.Id);
    }

    public async Task<bool> DeleteAsync(int id, CancellationToken cancellationToken)
    {
        var existing = await _repository.GetTrackedAsync(id, cancellationToken);
        if (existing is null)
            return false;

        // The entity stays in memory after deletion, so its last state can still be published as a
        // snapshot.
        await _unitOfWork.ExecuteInTransactionAsync(ct => _repository.DeleteAsync(existing, ct), cancellationToken);
        PublishSnapshot(existing, PreparationActionNames.Delete);
        return true;
    }

    public async Task<PrescriptionTemplateDto?> GetTemplateFromConsultationAsync(
        int consultationId, CancellationToken cancellationToken)
    {
        // An empty result is reported as null, so callers can tell "no template" apart from an
        // empty template.
        var lines = await _repository.GetTemplateLinesFromConsultationAsync(consultationId, cancellationToken);
        if (lines.Count == 0)
            return null;

        return new PrescriptionTemplateDto(
            lines.Select(static t => new PrescriptionTemplateLineDto(
                t.MedicationId,
                t.FreeText,
                t.Dosage,
                t.DurationDays)).ToList());
    }

    public async Task<PrescriptionTemplateDto?> GetTemplateFromLastAsync(
        int patientId, CancellationToken cancellationToken)
    {
        // Same shape as the consultation template, sourced from the patient's most recent
        // prescription.
        var lines = await _repository.GetTemplateFromLastPrescriptionAsync(patientId, cancellationToken);
        if (lines.Count == 0)
            return null;

        return new PrescriptionTemplateDto(
            lines.Select(static t => new PrescriptionTemplateLineDto(
                t.MedicationId,
                t.FreeText,
                t.Dosage,
                t.DurationDays)).ToList());
    }

    public async Task<DoseComputationResult> ComputeDoseAsync(
        ComputeDoseRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var med = await _repository.GetMedicationAsync(request.MedicationId, cancellationToken);
        if (med is null)
        {
            return new DoseComputationResult.Failed(
                PrescriptionUserFacingMessages.MedicationMissingInCatalog(request.MedicationId));
        }

        // Rules are fetched by INN, then matched in memory on trimmed, upper-cased INN and
        // strength, so case and surrounding spaces do not block a match.
        var innNorm = NormalizeForMatching(med.Inn);
        var strengthNorm = NormalizeForMatching(med.Strength);
        var candidates = await _repository.GetDoseRulesForInnAsync(med.Inn, cancellationToken);
        var rule = candidates.FirstOrDefault(r =>
            string.Equals(NormalizeForMatching(r.Inn), innNorm, StringComparison.Ordinal)
            && string.Equals(NormalizeForMatching(r.ConcentrationLabel), strengthNorm, StringComparison.Ordinal));
        if (rule is null)
        {
            return new DoseComputationResult.Failed(
                PrescriptionUserFacingMessages.NoDoseRuleToCompute(med.Inn, med.Strength));
        }

        // The daily range is mg/kg/day times weight, and each end is capped separately at
        // MaxMgPerDay. Example: 10 kg, 20–40 mg/kg/day and cap 300 give 200–300 mg/day. With 2
        // doses and 50 mg/ml, that is 100–150 mg (2–3 ml) per dose and 4–6 ml per day.
        var weight = request.PatientWeightKg!.Value;
        var minD = rule.MgPerKgPerDayMin * weight;
        var maxD = rule.MgPerKgPerDayMax * weight;
        if (rule.MaxMgPerDay is { } cap && minD > cap) minD = cap;
        if (rule.MaxMgPerDay is { } cap2 && maxD > cap2) maxD = cap2;

        var singleMin = minD / rule.DosesPerDay;
        var singleMax = maxD / rule.DosesPerDay;

        // Milligrams round to whole numbers and millilitres to one decimal, with halves rounded
        // away from zero. The interpolation formats the numbers using the current culture.
        var singleAmountMg = $"{Math.Round(singleMin, 0, MidpointRounding.AwayFromZero)} - {Math.Round(singleMax, 0, MidpointRounding.AwayFromZero)}";
        var singleMl = $"{Math.Round(singleMin / rule.ConcentrationMgPerMl, 1, MidpointRounding.AwayFromZero)} - {Math.Round(singleMax / rule.ConcentrationMgPerMl, 1, MidpointRounding.AwayFromZero)}";
        var dailyAmountMg = $"{Math.Round(minD, 0, MidpointRounding.AwayFromZero)} - {Math.Round(maxD, 0, MidpointRounding.AwayFromZero)}";
        var dailyMl = $"{Math.Round(minD / rule.ConcentrationMgPerMl, 1, MidpointRounding.AwayFromZero)} - {Math.Round(maxD / rule.ConcentrationMgPerMl, 1, MidpointRounding.AwayFromZero)}";

        var lines = new List<string>
        {
            $"Single dose ({rule.DosesPerDay} x / day): {singleAmountMg} mg — {singleMl} ml",
            $"Per day: {dailyAmountMg} mg — {dailyMl} ml",
            $"Rule: {rule.Inn} {rule.ConcentrationLabel}; {rule.MgPerKgPerDayMin}-{rule.MgPerKgPerDayMax} mg/kg/day"
        };
        // Rule notes are appended trimmed, as an extra display line, only when they contain
        // non-whitespace text.
        if (!string.IsNullOrWhiteSpace(rule.Notes))
            lines.Add(rule.Notes!.Trim());

        return new DoseComputationResult.Ok(new DoseComputationDto(
            singleAmountMg,
            singleMl,
            dailyAmountMg,
            dailyMl,
            IsWithinOfficialWeightRange: weight >= rule.MinWeightKg && weight <= rule.MaxWeightKg,
            MatchedRuleSummary: $"{rule.Inn} {rule.ConcentrationLabel}",
            Lines: lines));
    }

    private static void AppendValueLines(StringBuilder sb, IReadOnlyList<string> values, Language lang)
    {
        // An empty list still writes one line, a "none" text in the requested language, with
        // English as the fallback for any other language.
        if (values.Count == 0)
        {
            var n = lang switch
            {
                Language.Romanian => "Niciuna.",
                Language.Russian => "Нет.",
                _ => "None known."
            };
            sb.AppendLine(n);
        }
        else foreach (var v in values)
            sb.AppendLine(v);
    }

    private void PublishDoseAuditForRequest(string action, PrescriptionSnapshot? snapshotOverride)
    {
        // With no snapshot, no lines are audited and nothing is logged.
        var lines = snapshotOverride?.Lines ?? [];
        PublishDoseAuditLines(action, "prescription", null, lines, snapshotOverride?.PatientWeightKg);
    }

    private void PublishDoseAuditLines(
        string action,
        string capturedFromScope,
        int? recordId,
        IReadOnlyList<PrescriptionLineSnapshot> lines,
        double? weightKg)
    {
        foreach (var line in lines)
        {
            // Free-text-only lines carry no medication id and are not audited.
            if (line.MedicationId is not int medicationId)
                continue;

            // Only the UTF-8 byte length of the trimmed free text is logged, never the text
            // itself, and null is logged when it is blank.
            var freeLength = string.IsNullOrWhiteSpace(line.FreeText)
                ? (long?)null
                : System.Text.Encoding.UTF8.GetByteCount(line.FreeText.Trim());

            _auditLogger.LogDoseInteraction(new DoseAuditEntry(
                action,
                capturedFromScope,
                recordId,
                medicationId,
                weightKg,
                line.Dosage,
                freeLength));
        }
    }

    private static string FullName(string? last, string? first)
    {
        // Each part is trimmed first; when only one part has text, that part is returned alone.
        var a = TrimOrNull(first);
        var b = TrimOrNull(last);
        if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b))
            return string.Empty;
        if (string.IsNullOrEmpty(b))
            return a!;
        if (string.IsNullOrEmpty(a))
            return b;
        return $"{(b, a)}";
    }

    private string? PrepareLines(
        IReadOnlyList<PrescriptionLineRequest> lines,
        bool allowEmpty,
        out List<PreparedPrescriptionLine>? prepared)
    {
        prepared = null;

        // The count and duplicate checks apply only when allowEmpty is false.
        if (!allowEmpty && lines.Count == 0)
            return _strings.PrescriptionLinesRequired;

        if (!allowEmpty && lines.Count > PrescriptionConstants.MaxLinesPerPrescription)
            return _strings.PrescriptionTooManyLines(PrescriptionConstants.MaxLinesPerPrescription);

        if (!allowEmpty)
        {
            // Lines without a medication never count as duplicates, so several free-text lines are
            // allowed.
            var seenMedications = new HashSet<int>();
            foreach (var line in lines)
            {
                if (line.MedicationId is null)
                    continue;
                if (!seenMedications.Add(line.MedicationId.Value))
                    return _strings.DuplicateMedicationInPrescription;
            }
        }

        var list = new List<PreparedPrescriptionLine>(lines.Count);
        foreach (var line in lines)
        {
            var hasMed = line.MedicationId is not null;
            var hasFree = !string.IsNullOrWhiteSpace(line.FreeText);
            // Lines with neither a medication nor text are dropped silently instead of rejected.
            if (!hasMed && !hasFree)
                continue;

            if (hasFree)
            {
                // The limit counts UTF-8 bytes of the trimmed text, so non-ASCII characters use up
                // more of it than their character count.
                var freeLen = Encoding.UTF8.GetByteCount(line.FreeText!.Trim());
                if (freeLen > PrescriptionValidation.MaxFreeTextBytes)
                    return _strings.PrescriptionFreeTextTooLong(PrescriptionValidation.MaxFreeTextBytes);
            }

            list.Add(new PreparedPrescriptionLine(
                line.MedicationId,
                hasFree ? line.FreeText!.Trim() : null,
                TrimOrNull(line.Dosage),
                line.DurationDays,
                line.DisplayOrder));
        }

        // Checked again after blank lines are dropped: two blank lines pass the first count check
        // but leave nothing here.
        if (!allowEmpty && list.Count == 0)
            return _strings.PrescriptionLinesRequired;

        prepared = list;
        return null;
    }

    private async Task<AlertLineSet> AlertsForLinesAsync(
        IReadOnlyList<PrescriptionLineRequest>? lines,
        CancellationToken cancellationToken,
        int? patientId = null)
    {
        // A null or empty list yields an empty alert set without any repository call.
        if (lines is null or [])
            return new AlertLineSet([]);

        // An oversized free text anywhere returns a single blocking alert and skips all medication
        // checks.
        foreach (var line in lines)
        {
            var hasMed = line.MedicationId is not null;
            var hasFree = !string.IsNullOrWhiteSpace(line.FreeText);
            if (!hasMed && !hasFree)
                continue;
            if (hasFree)
            {
                var freeLen = Encoding.UTF8.GetByteCount(line.FreeText!.Trim());
                if (freeLen > PrescriptionValidation.MaxFreeTextBytes)
                    return new AlertLineSet([
                        new AlertLine(line.MedicationId, $"Prescription free text exceeds {PrescriptionValidation.MaxFreeTextBytes} bytes.",
                            SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Blocking)
                    ]);
            }
        }

        // Only positive medication ids are looked up, and repeats are queried once.
        var ids = lines
            .Where(static l => l.MedicationId is > 0)
            .Select(static l => l.MedicationId!.Value)
            .Distinct()
            .ToList();
        if (ids.Count == 0)
            return new AlertLineSet([]);

        var medications = await _repository.GetMedicationMatchRowsAsync(ids, cancellationToken);
        var medById = medications.ToDictionary(static m => m.Id);
        // An explicit patient id wins. Otherwise the patient is taken from the first line's
        // consultation, or null when there is none.
        var entries = await _repository.GetMedicalHistoryAllergyEntriesAsync(
            patientId ?? (lines.FirstOrDefault()?.ConsultationId is { } cons
                ? (await _consultationRepository.GetByIdAsync(cons, cancellationToken))?.PatientId
                : null),
            cancellationToken);

        var alerts = new List<AlertLine>();
        foreach (var line in lines)
        {
            if (line.MedicationId is not int medicationId)
                continue;
            // A missing medication returns only this blocking alert, and alerts collected for
            // earlier lines are dropped.
            if (!medById.TryGetValue(medicationId, out var medication))
                return new AlertLineSet(
                [
                    new AlertLine(medicationId, $"Medication {medicationId} no longer exists.",
                        SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Blocking)
                ]);

            // Unusable products are blocked and are not checked against allergies.
            if (IsUnusable(medication))
            {
                alerts.Add(new AlertLine(medicationId,
                    $"{medication.Inn} — inactive or unavailable; product no longer in use.",
                    SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Blocking));
                continue;
            }

            // One warning is produced per matching history entry, carrying the entry id so
            // MapOverride and MapAlert can link it.
            var overlap = entries.Where(e => AllergyMatches(medication, e)).ToList();
            if (overlap.Count == 0)
                continue;

            foreach (var entry in overlap)
            {
                alerts.Add(new AlertLine(
                    medicationId,
                    $"History flags a possible INN/ingredient match for {entry.Label}. Confirm allergy display vs label separately.",
                    SelvoMex.Domain.Contracts.Prescriptions.PrescriptionAlertSeverityLevel.Warning,
                    entry.Id));
            }
        }

        return new AlertLineSet(alerts);
    }

    private async Task<AlertLineSet> AlertsForPreparedAsync(
        IReadOnlyList<PreparedPrescriptionLine> prepared,
        int patientId,
        CancellationToken cancellationToken)
    {
        // Converts prepared lines back to request shape so one alert routine serves both raw and
        // prepared input, with the patient passed explicitly.
        var lines = prepared.Select(p => new PrescriptionLineRequest(
            p.MedicationId,
            p.FreeText,
            p.Dosage,
            p.DurationDays,
            p.DisplayOrder)).ToList();

        return await AlertsForLinesAsync(lines, cancellationToken, patientId);
    }

    private static AllergyOverrideSnapshot MapAlert(AlertLine line)
    {
        // When the medication label is absent, "Medication {id}" is used; the history label is
        // "mh:" plus the id, or null.
        return new AllergyOverrideSnapshot(
            line.MedicationId,
            line.Medication?.Inn ?? $"Medication {line.MedicationId}",
            line.MedicalHistoryId,
            line.MedicalHistoryId is null ? null : $"mh:{line.MedicalHistoryId}");
    }

    private static string NormalizeForMatching(string value)
    {
        // Trims and upper-cases using invariant culture, so the comparison does not depend on the
        // server's locale.
        return value.Trim().ToUpperInvariant();
    }

    private static string DoseRuleKey(string inn, string strength)
    {
        // The unit-separator control character keeps INN and strength apart, so different splits
        // of the same text produce different keys.
        return NormalizeForMatching(inn) + "\u001f" + NormalizeForMatching(strength);
    }

    private static int ClampMax(int value, int limit)
    {
        return value > limit ? limit : value;
    }

    private static bool IsUnusable(MedicationMatchRow med)
    {
        // A product is unusable when not available, or when its status is one of the listed codes.
        return !med.Available || med.Status is "D" or "O" or "Inactive";
    }

    private static bool AllergyMatches(MedicationMatchRow medication, PrescriptionAllergyHit entry)
    {
        // Plain substring test on upper-cased text: INN "AMOXICILLIN" matches a label "Amoxicillin
        // rash". Null fields interpolate as empty text.
        var haystack = $"{entry.Label} {entry.Category} {entry.Notes}".ToUpperInvariant();
        return haystack.Contains(medication.Inn.ToUpperInvariant());
    }

    private async Task<string?> ValidateAllergyOverrideTargetsAsync(
        IReadOnlyList<PrescriptionAllergyOverrideRequest> overrides,
        CancellationToken cancellationToken)
    {
        var medicationIds = overrides.Select(static o => o.MedicationId).Distinct().ToList();
        var medicalHistoryIds = overrides
            .Where(static o => o.MedicalHistoryId is not null)
            .Select(static o => o.MedicalHistoryId!.Value)
            .Distinct()
            .ToList();

        var medications = await _repository.GetMedicationMatchRowsAsync(medicationIds, cancellationToken);
        var medicationIdSet = medications.Select(static m => m.Id).ToHashSet();
        // FirstOrDefault gives 0 when every id was found, so any non-zero value is the first
        // missing medication.
        var missingMedication = medicationIds.FirstOrDefault(id => !medicationIdSet.Contains(id));
        if (missingMedication is not 0)
            return _strings.PrescriptionAllergyOverrideMedicationRequired;

        // Overrides that name no history entry need no further lookup.
        if (medicalHistoryIds.Count == 0)
            return null;

        var conditions = await _repository.GetMedicalHistoryConditionIdsAsync(medicalHistoryIds, cancellationToken);
        var conditionIds = conditions.ToHashSet();
        if (medicalHistoryIds.Any(id => !conditionIds.Contains(id)))
            return _strings.PrescriptionAllergyOverrideMedicalHistoryRequired;

        return null;
    }

    private static Prescription BuildEntity(
        string number,
        PrescriptionCreateRequest request,
        IReadOnlyList<PreparedPrescriptionLine> prepared)
    {
        // IsPrinted is not set, so a new prescription starts with the entity's default.
        var p = new Prescription
        {
            Number = number,
            PatientId = request.PatientId,
            PractitionerId = request.PractitionerId,
            ConsultationId = request.ConsultationId,
            IssuedDate = request.IssuedDate,
            PatientWeightKg = request.PatientWeightKg,
            Language = request.Language,
            Notes = TrimOrNull(request.Notes)
        };

        foreach (var line in prepared)
        {
            // Lines are added to the entity's collection so AddAsync inserts them together with
            // the header.
            p.Lines.Add(new PrescriptionLine
            {
                MedicationId = line.MedicationId,
                FreeText = line.FreeText,
                Dosage = line.Dosage,
                DurationDays = line.DurationDays,
                DisplayOrder = line.DisplayOrder
            });
        }

        return p;
    }

    private static string? TrimOrNull(string? value)
    {
        // Whitespace-only input becomes null, never an empty string.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static PrescriptionDetailDto ToDetailDto(PrescriptionDetailRow row)
    {
        // Stored lines are returned in request shape so the editor can send them back unchanged.
        return new PrescriptionDetailDto(
            row.Id,
            row.Number,
            row.PatientId,
            FullName(row.LastName, row.FirstName),
            row.PractitionerId,
            row.PractitionerName,
            row.ConsultationId,
            row.IssuedDate,
            row.PatientWeightKg,
            row.Language,
            row.IsPrinted,
            row.Notes,
            row.Lines
                .Select(static l => new PrescriptionLineRequest(
                    l.MedicationId,
                    l.FreeText,
                    l.Dosage,
                    l.DurationDays,
                    l.DisplayOrder))
                .ToList());
    }

    private IReadOnlyList<PrescriptionLineRequest> LocalizeTemplateLines(
        IReadOnlyList<PrescriptionTemplateLineDto> lines)
    {
        // Display order is left null, so template lines carry no ordering of their own.
        return lines
            .Select(static l => new PrescriptionLineRequest(
                l.MedicationId,
                l.FreeText,
                l.Dosage,
                l.DurationDays,
                null))
            .ToList();
    }

    private static void ValidateMedicationExists(
        IReadOnlyList<PrescriptionLineRequest> lines,
        IReadOnlyList<MedicationMatchRow> medications)
    {
        // Only the first missing medication id is reported in the exception.
        var requested = lines.Where(static l => l.MedicationId.HasValue).Select(static l => l.MedicationId!.Value).Distinct().ToList();
        var found = medications.Select(static m => m.Id).ToList();
        var missing = requested.Except(found).ToList();
        if (missing.Count > 0)
            throw new PharmacyDomainException(SelvoMexOperationNotices.PrescriptionMedicationNotFound(missing[0]));
    }

    private sealed partial record PrescriptionSnapshot;

    /// <summary>
    /// Line values as captured for dose auditing and for comparing state before and after an
    /// update.
    /// </summary>
    private sealed record PrescriptionLineSnapshot(
        int? MedicationId,
        string? FreeText,
        string? Dosage,
        int? DurationDays,
        int DisplayOrder);

    /// <summary>
    /// Fields of a dose rule, including its weight range, daily range, doses per day and optional
    /// daily cap.
    /// </summary>
    private sealed record DoseRuleSnapshot(
        double ConcentrationMgPerMl,
        double MinWeightKg,
        double MaxWeightKg,
        double MgPerKgPerDayMin,
        double MgPerKgPerDayMax,
        int DosesPerDay,
        double? MaxMgPerDay,
        string? Notes,
        bool IsActive);

    /// <summary>
    /// Shape returned for each alert line and used to describe allergy overrides.
    /// </summary>
    private sealed record AllergyOverrideSnapshot(
        int? MedicationId,
        string MedicationLabel,
        int? MedicalHistoryId,
        string? MedicalHistoryLabel);
}
