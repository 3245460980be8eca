/*
 * Private helpers for the prescription service, built on the shared `_db` context and `_clock`.
 * Alert evaluation loads the patient's medical histories and the active alert rules, then hands
 * them to `MatchAlerts`. Prescription numbers come from a per-year `Sequence` row that is locked
 * with `FOR UPDATE`, so the caller must hold a transaction for that lock to serialise allocation.
 * Line builders normalise request lines for prescriptions and templates. Audit rows, sequence
 * increments and line changes are only staged on the context; `ReplaceTemplateAsync` is the one
 * helper here that calls `SaveChangesAsync` itself.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <summary>
    /// Both lists are read without tracking and ordered by Id, so `MatchAlerts` always receives
    /// them in a stable order.
    /// </summary>
    private async Task<PrescriptionAlertsDto> EvaluateAlertsAsync(
        int patientId,
        IReadOnlyList<AlertLine> lines,
        CancellationToken cancellationToken)
    {
        // When no line carries an INN, both queries are skipped and two empty alert lists are
        // returned.
        if (lines.All(l => l.Inn is null))
        {
            return new PrescriptionAlertsDto([], []);
        }

        var histories = await _db.MedicalHistories.AsNoTracking()
            .Where(h => h.PatientId == patientId)
            .OrderBy(h => h.Id)
            .Select(h => new AlertHistory(h.Id, h.Type, h.Label))
            .ToListAsync(cancellationToken);

        var rules = await _db.MedicationAlertRules.AsNoTracking()
            .Where(r => r.IsActive)
            .OrderBy(r => r.Id)
            .Select(r => new AlertRule(r.Id, r.Inn, r.TargetInn, r.TargetHistoryType, r.Severity, r.MessageFr, r.MessageAr))
            .ToListAsync(cancellationToken);

        return MatchAlerts(lines, histories, rules);
    }

    /// <summary>
    /// Adds one audit entry only when there are blocking alerts, with a null "before" value and a
    /// JSON list of medication and history id and label pairs as the "after" value; the entry is
    /// saved by the caller's `SaveChangesAsync`.
    /// </summary>
    private void AuditAllergyOverrides(
        int prescriptionId,
        IReadOnlyList<PrescriptionAlertDto> blocking,
        PrescriptionActionContext context)
    {
        if (blocking.Count == 0)
        {
            return;
        }

        AddAuditLog(
            nameof(Prescription),
            prescriptionId,
            AllergyOverrideAction,
            context,
            null,
            ToJson(blocking
                .Select(a => new AllergyOverrideSnapshot(
                    a.MedicationId,
                    a.MedicationLabel,
                    a.MedicalHistoryId,
                    a.MedicalHistoryLabel))
                .ToList()));
    }

    private async Task<string> AllocateNumberAsync(int year, CancellationToken cancellationToken)
    {
        // Seeds the row for this code and year starting at 1; `ON CONFLICT DO NOTHING` keeps a
        // concurrent caller that already inserted it from causing an error.
        await _db.Database.ExecuteSqlAsync(
            $"""
            INSERT INTO "Sequence" ("Code", "Year", "NextNumber")
            VALUES ({PrescriptionSequenceCode}, {year}, 1)
            ON CONFLICT DO NOTHING
            """,
            cancellationToken);

        // Locks the sequence row until the enclosing transaction ends, so two allocations for the
        // same year wait on each other instead of reading the same `NextNumber`.
        await _db.Database.ExecuteSqlAsync(
            $"""
            SELECT 1 FROM "Sequence"
            WHERE "Code" = {PrescriptionSequenceCode} AND "Year" = {year}
            FOR UPDATE
            """,
            cancellationToken);

        var sequence = await _db.Sequences.FirstOrDefaultAsync(
            s => s.Code == PrescriptionSequenceCode && s.Year == year,
            cancellationToken);

        // Fallback for when the row is still not visible to the query: a new entity starting at 1
        // is added to the context.
        if (sequence is null)
        {
            sequence = new Sequence
            {
                Code = PrescriptionSequenceCode,
                Year = year,
                NextNumber = 1
            };
            _db.Sequences.Add(sequence);
        }

        // The increment is only staged; it reaches the database when the caller saves, inside the
        // same transaction that holds the lock.
        var number = sequence.NextNumber;
        sequence.NextNumber = number + 1;

        // The result is the prefix, the year in invariant digits, a hyphen, then the number
        // formatted with `PrescriptionNumberFormat`.
        return PrescriptionNumberPrefix
            + year.ToString(CultureInfo.InvariantCulture)
            + "-"
            + number.ToString(PrescriptionNumberFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A prescription counts as printed as soon as any printable document of type Prescription
    /// points at its id.
    /// </summary>
    private Task<bool> IsPrintedAsync(int prescriptionId, CancellationToken cancellationToken)
    {
        return _db.PrintableDocuments.AnyAsync(
            d => d.Type == DocumentType.Prescription && d.SourceEntityId == prescriptionId,
            cancellationToken);
    }

    /// <summary>
    /// Passes 0 as the prescription id, so the link to the parent comes from adding the lines to
    /// the navigation collection.
    /// </summary>
    private static void AddLines(Prescription prescription, IReadOnlyList<PrescriptionLineRequest> lines)
    {
        foreach (var line in BuildLines(0, lines))
        {
            prescription.Lines.Add(line);
        }
    }

    /// <summary>
    /// Normalises each request line. A medication id or duration of zero or below becomes null,
    /// free text is trimmed with blank becoming null, and a null dosage becomes an empty string.
    /// `DisplayOrder` is 1-based by request position, so three lines get 1, 2 and 3.
    /// </summary>
    private static List<PrescriptionLine> BuildLines(
        int prescriptionId,
        IReadOnlyList<PrescriptionLineRequest> lines)
    {
        var result = new List<PrescriptionLine>(lines.Count);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            result.Add(new PrescriptionLine
            {
                PrescriptionId = prescriptionId,
                MedicationId = line.MedicationId is > 0 ? line.MedicationId : null,
                FreeText = Normalize(line.FreeText),
                Dosage = line.Dosage?.Trim() ?? string.Empty,
                DurationDays = line.DurationDays is > 0 ? line.DurationDays : null,
                DisplayOrder = i + 1
            });
        }

        return result;
    }

    /// <summary>
    /// Applies the same rules as `BuildLines` but sets no parent id; `ReplaceTemplateAsync` assigns
    /// `PrescriptionTemplateId` afterwards.
    /// </summary>
    private static List<PrescriptionTemplateLine> BuildTemplateLines(
        IReadOnlyList<PrescriptionLineRequest> lines)
    {
        var result = new List<PrescriptionTemplateLine>(lines.Count);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            result.Add(new PrescriptionTemplateLine
            {
                MedicationId = line.MedicationId is > 0 ? line.MedicationId : null,
                FreeText = Normalize(line.FreeText),
                Dosage = line.Dosage?.Trim() ?? string.Empty,
                DurationDays = line.DurationDays is > 0 ? line.DurationDays : null,
                DisplayOrder = i + 1
            });
        }

        return result;
    }

    /// <summary>
    /// Replaces the lines wholesale instead of diffing them: every old line is removed and rebuilt
    /// lines are added. The template is also marked active again, and one `SaveChangesAsync`
    /// persists all of it.
    /// </summary>
    private async Task ReplaceTemplateAsync(
        PrescriptionTemplate template,
        string name,
        IReadOnlyList<PrescriptionLineRequest> lines,
        PrescriptionActionContext context,
        bool reactivating,
        CancellationToken cancellationToken)
    {
        var oldLines = await _db.PrescriptionTemplateLines
            .Where(l => l.PrescriptionTemplateId == template.Id)
            .ToListAsync(cancellationToken);

        _db.PrescriptionTemplateLines.RemoveRange(oldLines);

        foreach (var line in BuildTemplateLines(lines))
        {
            line.PrescriptionTemplateId = template.Id;
            _db.PrescriptionTemplateLines.Add(line);
        }

        template.Name = name;
        template.IsActive = true;
        template.UpdatedAtUtc = _clock.UtcNow;
        template.UpdatedByUserId = context.UserId;

        await _db.SaveChangesAsync(cancellationToken);

        // Logging happens after the save, so a failed save logs nothing.
        if (reactivating)
        {
            LogTemplateReactivated(template.Id, lines.Count);
        }
        else
        {
            LogTemplateUpdated(template.Id, lines.Count);
        }
    }

    /// <summary>
    /// Matches a template name case- and accent-insensitively, optionally ignoring one template id.
    /// Inactive templates are included, and when several match, the lowest Id wins.
    /// </summary>
    private async Task<PrescriptionTemplate?> FindTemplateByNameAsync(
        string name,
        int? excludedTemplateId,
        CancellationToken cancellationToken)
    {
        // Escaping makes the `ILike` an exact comparison: `%` and `_` in the name are matched
        // literally, using backslash as the escape character.
        var pattern = EscapeLikePattern(name);

        return await _db.PrescriptionTemplates
            .Where(t => (excludedTemplateId == null || t.Id != excludedTemplateId)
                && EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(t.Name), SelvoMexDbFunctions.Unaccent(pattern), "\\"))
            .OrderBy(t => t.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<bool> HasUnknownMedicationAsync(
        IReadOnlyList<PrescriptionLineRequest> lines,
        CancellationToken cancellationToken)
    {
        return (await BuildAlertLinesAsync(lines, cancellationToken)).HasUnknownMedication;
    }

    /// <summary>
    /// Reloads the saved prescription so the result carries its stored state, and reports NotFound
    /// if it cannot be read back.
    /// </summary>
    private async Task<PrescriptionOperationResult<PrescriptionSaveResultDto>> SuccessAsync(
        int prescriptionId,
        IReadOnlyList<PrescriptionAlertDto> warnings,
        CancellationToken cancellationToken)
    {
        var prescription = await GetPrescriptionAsync(prescriptionId, cancellationToken);

        return prescription is null
            ? new PrescriptionOperationResult<PrescriptionSaveResultDto>(PrescriptionOperationStatus.NotFound)
            : new PrescriptionOperationResult<PrescriptionSaveResultDto>(
                PrescriptionOperationStatus.Success,
                new PrescriptionSaveResultDto(prescription, warnings));
    }

    /// <summary>
    /// Loads the dose-rule key set once for the whole batch, and skips that query entirely when
    /// there are no rows.
    /// </summary>
    private async Task<IReadOnlyList<MedicationDto>> ToDtosAsync(
        IReadOnlyList<MedicationRow> rows,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        var keys = await LoadDoseRuleKeysAsync(cancellationToken);

        // The final flag is true when the medication's INN and strength form a key found among the
        // dose rules.
        return rows.Select(r => new MedicationDto(r.Id, r.CommercialName, r.Inn, r.Form, r.Strength, r.Packaging,
            r.AllergyFamily, r.IsCustom, r.IsActive, keys.Contains(DoseRuleKey(r.Inn, r.Strength)))).ToList();
    }

    private async Task<MedicationDto> ToDtoAsync(Medication medication, CancellationToken cancellationToken)
    {
        var keys = await LoadDoseRuleKeysAsync(cancellationToken);

        return new MedicationDto(medication.Id, medication.CommercialName, medication.Inn, medication.Form,
            medication.Strength, medication.Packaging, medication.AllergyFamily, medication.IsCustom, medication.IsActive,
            keys.Contains(DoseRuleKey(medication.Inn, medication.Strength)));
    }

    /// <summary>
    /// Rules come back by ascending concentration, with Id breaking ties.
    /// </summary>
    private async Task<List<DoseCalculatorRule>> LoadActiveDoseRulesAsync(CancellationToken cancellationToken)
    {
        return await _db.DoseCalculatorRules.AsNoTracking()
            .Where(r => r.IsActive)
            .OrderBy(r => r.ConcentrationMgPerMl)
            .ThenBy(r => r.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds `" " + commercial name + " " + INN` with common punctuation turned into spaces, so a
    /// pattern that starts with a space can match at the start of any word in either name. For
    /// example, `Amoxicilline/Acide` becomes `" Amoxicilline Acide"` before `Unaccent` and `ILike`
    /// are applied.
    /// </summary>
    private static IQueryable<Medication> ApplyWordPrefixFilter(IQueryable<Medication> medications, string wordPrefixPattern)
    {
        return medications.Where(m => EF.Functions.ILike(
            SelvoMexDbFunctions.Unaccent(
                (" " + m.CommercialName + " " + m.Inn)
                .Replace("-", " ")
                .Replace("/", " ")
                .Replace(".", " ")
                .Replace(",", " ")
                .Replace("(", " ")
                .Replace(")", " ")
                .Replace("+", " ")
                .Replace("'", " ")),
            SelvoMexDbFunctions.Unaccent(wordPrefixPattern), "\\"));
    }

    /// <summary>
    /// Numeric fields are cast to decimal for the DTO, and the nullable maximum daily dose stays
    /// null when absent.
    /// </summary>
    private static DoseCalculatorRuleDto ToDto(DoseCalculatorRule rule)
    {
        return new DoseCalculatorRuleDto(rule.Id, rule.Inn, rule.Route, rule.ConcentrationLabel,
            (decimal)rule.ConcentrationMgPerMl, (decimal)rule.MinWeightKg, (decimal)rule.MaxWeightKg,
            (decimal)rule.MgPerKgPerDayMin, (decimal)rule.MgPerKgPerDayMax, rule.DosesPerDay, (decimal?)rule.MaxMgPerDay,
            rule.Notes, rule.IsActive);
    }

    /// <summary>
    /// Only stages the entry; ids are written as invariant strings and the timestamp comes from the
    /// injected clock.
    /// </summary>
    private void AddAuditLog(
        string entityType,
        int entityId,
        string action,
        PrescriptionActionContext context,
        string? beforeJson,
        string? afterJson)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            BeforeJson = beforeJson,
            AfterJson = afterJson,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow
        });
    }

    /// <summary>
    /// Returns the first history of the given type in list order, which is ascending Id when the
    /// list comes from `EvaluateAlertsAsync`.
    /// </summary>
    private static AlertHistory? FindFirstHistory(IReadOnlyList<AlertHistory> histories, MedicalHistoryType type)
    {
        foreach (var history in histories)
        {
            if (history.Type == type)
            {
                return history;
            }
        }

        return null;
    }

    /// <summary>
    /// Orders alerts by line index, then by medical history id, then by target line index;
    /// `Comparer&lt;int?&gt;.Default` sorts null before any value.
    /// </summary>
    private static int CompareAlertOrder(PrescriptionAlertDto first, PrescriptionAlertDto second)
    {
        var lineIndex = first.LineIndex.CompareTo(second.LineIndex);
        if (lineIndex != 0)
        {
            return lineIndex;
        }

        var historyId = Comparer<int?>.Default.Compare(first.MedicalHistoryId, second.MedicalHistoryId);

        return historyId == 0
            ? Comparer<int?>.Default.Compare(first.TargetLineIndex, second.TargetLineIndex)
            : historyId;
    }

    private static string WarningKey(int ruleId, int lineIndex, int targetLineIndex)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{ruleId}|{lineIndex}|{targetLineIndex}");
    }

    /// <summary>
    /// Both parts are normalised, so medication and rule keys compare equal when their normalised
    /// forms match; callers pass the medication strength as the concentration label.
    /// </summary>
    private static string DoseRuleKey(string inn, string concentrationLabel)
    {
        return NormalizeForMatching(inn) + "|" + NormalizeForMatching(concentrationLabel);
    }

    /// <summary>
    /// Returns null when there is no commercial name, and appends the strength after a space only
    /// when the strength is not blank.
    /// </summary>
    private static string? ComposeLabel(string? commercialName, string? strength)
    {
        if (string.IsNullOrWhiteSpace(commercialName))
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(strength) ? commercialName : commercialName + " " + strength;
    }

    private static List<string> Tokenize(string normalized)
    {
        var tokens = new List<string>();
        var start = -1;

        // The loop runs one step past the end so that a run of letters or digits ending the string
        // is still flushed.
        for (var i = 0; i <= normalized.Length; i++)
        {
            if (i < normalized.Length && char.IsLetterOrDigit(normalized[i]))
            {
                start = start < 0 ? i : start;
                continue;
            }

            if (start >= 0)
            {
                // Runs shorter than four characters are dropped; `"abc amox-500"` yields only
                // `"amox"`.
                if (i - start >= 4)
                {
                    tokens.Add(normalized.Substring(start, i - start));
                }

                start = -1;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Each character found in `SearchSeparators` becomes a space, so the output has the same
    /// length as the input.
    /// </summary>
    private static string CanonicalizeSeparators(string value)
    {
        var result = new StringBuilder(value.Length);

        foreach (var character in value)
        {
            result.Append(SearchSeparators.Contains(character, StringComparison.Ordinal) ? ' ' : character);
        }

        return result.ToString();
    }

    private static string FullName(string lastName, string firstName)
    {
        return lastName + " " + firstName;
    }

    /// <summary>
    /// Trims the value and turns an empty or whitespace-only result into null.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();

        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string ToJson<TValue>(TValue value)
    {
        return JsonSerializer.Serialize(value, AuditJsonOptions);
    }

    private static string EscapeLikePattern(string value)
    {
        // The backslash must be escaped first; otherwise the backslashes added before `%` and `_`
        // would be doubled. `"50%_a"` becomes `"50\%\_a"`.
        return value.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("%", @"\%", StringComparison.Ordinal)
            .Replace("_", @"\_", StringComparison.Ordinal);
    }

    private static PrescriptionSnapshot ToSnapshot(Prescription prescription)
    {
        return ToSnapshot(prescription, prescription.Lines);
    }

    /// <summary>
    /// Lines are ordered by `DisplayOrder`, so the snapshot does not depend on the order of the
    /// collection passed in.
    /// </summary>
    private static PrescriptionSnapshot ToSnapshot(Prescription prescription, IReadOnlyList<PrescriptionLine> lines)
    {
        return new PrescriptionSnapshot(
            prescription.Number,
            prescription.PractitionerId,
            prescription.ConsultationId,
            prescription.IssuedDate,
            prescription.PatientWeightKg,
            prescription.Language,
            prescription.Notes,
            lines
                .OrderBy(l => l.DisplayOrder)
                .Select(l => new PrescriptionLineSnapshot(
                    l.MedicationId,
                    l.FreeText,
                    l.Dosage,
                    l.DurationDays,
                    l.DisplayOrder))
                .ToList());
    }
}
