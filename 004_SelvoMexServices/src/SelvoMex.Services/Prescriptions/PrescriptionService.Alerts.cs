using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Contrôle des lignes et alertes d'allergie (bloquantes, RG-08-10) et
/// d'interaction (informatives, RG-M04-016/017).
/// </summary>
public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <inheritdoc />
    public async Task<PrescriptionOperationResult<PrescriptionAlertsDto>> CheckAlertsAsync(
        CheckPrescriptionAlertsRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Line rules are not checked here, so a null or empty list gives a successful, empty
        // result.
        var set = await BuildAlertLinesAsync(request.Lines ?? [], cancellationToken);
        if (set.HasUnknownMedication)
        {
            return new(PrescriptionOperationStatus.NotFound);
        }

        return new(
            PrescriptionOperationStatus.Success,
            await EvaluateAlertsAsync(request.PatientId, set.Lines, cancellationToken));
    }

    /// <summary>Règles des lignes (ERR-M04-01 à 04) puis lignes d'alerte ; un médicament inconnu donne NotFound.</summary>
    private async Task<RequestValidation> ValidateRequestAsync(
        IReadOnlyList<PrescriptionLineRequest>? lines,
        CancellationToken cancellationToken)
    {
        // Structural failures return before any database query.
        if (CheckLines(lines) is { } failure)
        {
            return new RequestValidation(failure, []);
        }

        var set = await BuildAlertLinesAsync(lines!, cancellationToken);

        return set.HasUnknownMedication
            ? RequestValidation.Failed(PrescriptionOperationStatus.NotFound, PrescriptionErrorCodes.LineWithoutMedicationOrText)
            : new RequestValidation(null, set.Lines);
    }

    /// <summary>
    /// Au moins une ligne ; chaque ligne porte un médicament ou un texte libre, une ligne
    /// médicament porte sa posologie, et un médicament ne figure qu'une fois.
    /// </summary>
    private static RequestFailure? CheckLines(IReadOnlyList<PrescriptionLineRequest>? lines)
    {
        if (lines is null || lines.Count == 0)
        {
            return new RequestFailure(PrescriptionOperationStatus.Invalid, PrescriptionErrorCodes.PrescriptionWithoutLine);
        }

        var medicationIds = new HashSet<int>();
        foreach (var line in lines)
        {
            // A zero or negative id counts as no medication, so the line must carry free text
            // instead.
            if (line.MedicationId is not int medicationId || medicationId <= 0)
            {
                if (Normalize(line.FreeText) is null)
                {
                    return new RequestFailure(PrescriptionOperationStatus.Invalid, PrescriptionErrorCodes.LineWithoutMedicationOrText);
                }

                continue;
            }

            if (Normalize(line.Dosage) is null)
            {
                return new RequestFailure(PrescriptionOperationStatus.Invalid, PrescriptionErrorCodes.DosageRequired);
            }

            // Duplicates are checked after dosage, so the first failing rule in request order is
            // the one reported.
            if (!medicationIds.Add(medicationId))
            {
                return new RequestFailure(PrescriptionOperationStatus.Invalid, PrescriptionErrorCodes.MedicationDuplicate);
            }
        }

        return null;
    }

    /// <summary>Une ligne d'alerte par ligne demandée (même rang) ; les lignes libres n'ont pas de DCI.</summary>
    private async Task<AlertLineSet> BuildAlertLinesAsync(
        IReadOnlyList<PrescriptionLineRequest> lines,
        CancellationToken cancellationToken)
    {
        // Duplicate ids are possible when CheckLines was not run, and Distinct keeps the query
        // list short.
        var ids = lines
            .Where(l => l.MedicationId is > 0)
            .Select(l => l.MedicationId!.Value)
            .Distinct()
            .ToList();

        var medications = await _db.Medications.AsNoTracking()
            .Where(m => ids.Contains(m.Id))
            .Select(m => new MedicationMatchRow(m.Id, m.CommercialName, m.Strength, m.Inn, m.AllergyFamily ?? string.Empty))
            .ToDictionaryAsync(m => m.Id, cancellationToken);

        var result = new List<AlertLine>(lines.Count);
        var hasUnknownMedication = false;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.MedicationId is not int medicationId || medicationId <= 0)
            {
                // Free-text lines get a null INN, so matching skips them both as source and as
                // interaction target.
                result.Add(new AlertLine(i, null, Normalize(line.FreeText) ?? string.Empty, null, null));
                continue;
            }

            // An unknown medication is dropped from the result and only flagged. Callers must
            // check the flag, because the remaining lines keep their request index.
            if (!medications.TryGetValue(medicationId, out var medication))
            {
                hasUnknownMedication = true;
                continue;
            }

            result.Add(new AlertLine(
                i,
                medicationId,
                ComposeLabel(medication.CommercialName, medication.Strength) ?? medication.Inn,
                medication.Inn,
                medication.AllergyFamily));
        }

        return new AlertLineSet(result, hasUnknownMedication);
    }

    /// <summary>
    /// Allergies du dossier contre la DCI ou la famille d'allergie (bloquantes), puis règles
    /// d'interaction DCI–DCI et DCI–antécédent (avertissements, les critiques d'abord).
    /// </summary>
    private static PrescriptionAlertsDto MatchAlerts(
        IReadOnlyList<AlertLine> lines,
        IReadOnlyList<AlertHistory> histories,
        IReadOnlyList<AlertRule> rules)
    {
        var blocking = new List<PrescriptionAlertDto>();
        var warnings = new List<PrescriptionAlertDto>();
        var seenWarnings = new HashSet<string>(StringComparer.Ordinal);

        foreach (var line in lines)
        {
            if (line.Inn is null)
            {
                continue;
            }

            // The allergy family is added to the INN so an allergy recorded as a family also
            // blocks. An empty family adds only a space.
            var substanceWords = Tokenize(NormalizeForMatching(CanonicalizeSeparators(line.Inn + " " + line.AllergyFamily)));

            foreach (var history in histories)
            {
                if (history.Type != MedicalHistoryType.Allergy)
                {
                    continue;
                }

                var allergen = Tokenize(NormalizeForMatching(CanonicalizeSeparators(history.Label)));
                // An allergen word matches any substance word that starts with it, so a shortened
                // allergy label still blocks the full INN or family name. Both sides go through
                // the same normalization first.
                if (!allergen.Any(a => substanceWords.Any(w => w.StartsWith(a, StringComparison.Ordinal))))
                {
                    continue;
                }

                blocking.Add(new PrescriptionAlertDto(
                    PrescriptionErrorCodes.AllergyDetected,
                    IsBlocking: true,
                    line.Index,
                    line.MedicationId,
                    line.Label,
                    TargetLineIndex: null,
                    TargetMedicationLabel: null,
                    MedicalHistoryType.Allergy,
                    history.Id,
                    history.Label,
                    AlertSeverity.Danger,
                    $"Allergie signalée au dossier ({history.Label}) : {line.Label} est contre-indiqué.",
                    $"حساسية مسجلة في الملف ({history.Label}): {line.Label} ممنوع."));
            }

            foreach (var rule in rules)
            {
                if (!InnMatches(rule.Inn, line.Inn))
                {
                    continue;
                }

                if (rule.TargetInn is { } targetInn)
                {
                    foreach (var other in lines)
                    {
                        // The key covers the rule and the ordered pair of line indexes, so one
                        // rule warns at most once for a given source and target line.
                        if (other.Index == line.Index
                            || other.Inn is null
                            || !InnMatches(targetInn, other.Inn)
                            || !seenWarnings.Add(WarningKey(rule.Id, line.Index, other.Index)))
                        {
                            continue;
                        }

                        warnings.Add(new PrescriptionAlertDto(
                            PrescriptionErrorCodes.InteractionWarning,
                            IsBlocking: false,
                            line.Index,
                            line.MedicationId,
                            line.Label,
                            other.Index,
                            other.Label,
                            TargetHistoryType: null,
                            MedicalHistoryId: null,
                            MedicalHistoryLabel: null,
                            rule.Severity,
                            rule.MessageFr,
                            rule.MessageAr));
                    }
                }
                else if (rule.TargetHistoryType is { } historyType
                    && FindFirstHistory(histories, historyType) is { } history
                    && seenWarnings.Add(WarningKey(rule.Id, line.Index, -1)))
                {
                    warnings.Add(new PrescriptionAlertDto(
                        PrescriptionErrorCodes.InteractionWarning,
                        IsBlocking: false,
                        line.Index,
                        line.MedicationId,
                        line.Label,
                        TargetLineIndex: null,
                        TargetMedicationLabel: null,
                        historyType,
                        history.Id,
                        history.Label,
                        rule.Severity,
                        rule.MessageFr,
                        rule.MessageAr));
                }
            }
        }

        blocking.Sort(CompareAlertOrder);
        warnings.Sort((first, second) =>
        {
            // Arguments are swapped so severity sorts in descending order. A null severity
            // compares lower than any value, so it ends up last. Ties keep the common line order.
            var severity = Comparer<AlertSeverity?>.Default.Compare(second.Severity, first.Severity);
            return severity != 0 ? severity : CompareAlertOrder(first, second);
        });

        return new PrescriptionAlertsDto(blocking, warnings);
    }

    /// <summary>La DCI de la règle est l'un des composants de la DCI de la ligne (« amoxicilline/acide clavulanique »).</summary>
    private static bool InnMatches(string ruleInn, string lineInn)
    {
        // Padding both strings with spaces means the rule only matches whole space-delimited words
        // of the line's INN, never part of a word.
        var line = " " + NormalizeForMatching(CanonicalizeSeparators(lineInn)) + " ";
        var rule = " " + NormalizeForMatching(CanonicalizeSeparators(ruleInn)) + " ";

        return line.Contains(rule, StringComparison.Ordinal);
    }
}
