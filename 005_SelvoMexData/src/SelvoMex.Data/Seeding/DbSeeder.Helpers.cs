/*
 * Helpers for the seeder that add reference and demo data only where it is missing and leave
 * existing rows untouched. The key builders join their parts with "|" and format numbers with the
 * invariant culture. The same builder makes the key for stored rows and for catalog rows, so the
 * two sides can be compared as plain strings. Other helpers handle SMS template upgrades, tooth
 * records, work order numbering from yearly sequences, and the merging of dose rules.
 */
using System.Globalization;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    /// <summary>Clé (code, année) en culture invariante.</summary>
    internal static string DiseaseGroupIdempotencyKey(string code, int year) =>
        code + "|" + year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Remplace le contenu d'un gabarit SMS uniquement si son corps est encore, en français ET en
    /// arabe, exactement égal au contenu d'origine listé dans SupersededSmsTemplateRows.
    /// </summary>
    internal static void UpgradeSupersededSmsTemplate(SmsTemplate present, string bodyFr, string bodyAr)
    {
        // When no row has this code, Array.Find returns the default row, whose Code is null, so
        // the template is left as it is.
        var original = Array.Find(SupersededSmsTemplateRows, r => r.Code == present.Code);
        if (original.Code is null)
            return;
        // The comparison is ordinal in both languages, so any change a user made to either body
        // keeps the whole template unchanged.
        if (!string.Equals(present.BodyFr, original.BodyFr, StringComparison.Ordinal)
            || !string.Equals(present.BodyAr, original.BodyAr, StringComparison.Ordinal))
            return;
        present.BodyFr = bodyFr;
        present.BodyAr = bodyAr;
    }

    private void AddPermissionIfMissing(UserRole role, string moduleCode, AccessLevel level, ICollection<string> existingKeys)
    {
        // Only the keys passed in are checked; the key of the new row is not added to existingKeys
        // here.
        if (existingKeys.Contains(PermissionKey(role, moduleCode)))
            return;
        _db.Permissions.Add(new Permission { Role = role, ModuleCode = moduleCode, AccessLevel = level });
    }

    /// <summary>
    /// The role is written as its integer value, so a role with value 2 and module "M04" gives
    /// "2|M04".
    /// </summary>
    internal static string PermissionKey(UserRole role, string moduleCode) =>
        ((int)role).ToString(CultureInfo.InvariantCulture) + "|" + moduleCode;

    /// <summary>
    /// A null target or history type becomes an empty segment, so ("X", null, null) gives "X||".
    /// </summary>
    internal static string InteractionRuleKey(string inn, string targetInn, MedicalHistoryType? historyType) =>
        inn + "|" + (targetInn ?? string.Empty) + "|"
        + (historyType.HasValue ? ((int)historyType.Value).ToString(CultureInfo.InvariantCulture) : string.Empty);

    internal static string DoseCalculatorRuleKey(string inn, AdministrationRoute route, string concentrationLabel) =>
        inn + "|" + ((int)route).ToString(CultureInfo.InvariantCulture) + "|" + concentrationLabel;

    private void AddToothRecord(
        int patientIndex,
        int fdiNumber,
        ToothState state,
        int daysAgo,
        TimeOnly recordedTime,
        Consultation consultation,
        IReadOnlyList<Patient> patients,
        ICollection<int> patientIndexes,
        ref int recordCount,
        DateOnly today,
        DateTime now)
    {
        // Invalid FDI numbers are skipped without touching the patient set or the counter.
        if (!FdiToothNumber.IsValid(fdiNumber))
            return;
        // The caller reads back which patients got records and how many records were added.
        patientIndexes.Add(patientIndex);
        recordCount++;
        // RecordedAt is today minus daysAgo at recordedTime: with daysAgo 3, the date falls three
        // days before today.
        _db.ToothRecords.Add(new ToothRecord
        {
            Patient = patients[patientIndex],
            FdiNumber = fdiNumber,
            State = state,
            Consultation = consultation,
            RecordedAt = today.AddDays(-daysAgo).ToDateTime(recordedTime),
            CreatedAtUtc = now
        });
    }

    /// <summary>
    /// Groups the demo patients, consultations, performed acts by row index and dental acts by
    /// string key so seeding steps can share them.
    /// </summary>
    private sealed record DemoClinicalGraph(
        IReadOnlyList<Patient> Patients,
        IReadOnlyList<Consultation> Consultations,
        IReadOnlyDictionary<int, PerformedAct> PerformedActsByRow,
        IReadOnlyDictionary<string, DentalAct> Catalog);

    /// <summary>
    /// Numéros de bons de travaux, un par ligne : séquence par année de la date de la ligne,
    /// créée à 1 si absente (vue locale d'abord, puis base).
    /// </summary>
    private async Task<string[]> AllocateWorkOrderNumbersAsync(
        (int, string, string, string, string, string, decimal, WorkOrderStatus, int, int?, int, int?, int?, int?, bool, int, string)[] rows,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        var numbers = new string[rows.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            // Item9 is the row's age in days; early in January, five days back gives the previous
            // year's sequence.
            var year = today.AddDays(-rows[i].Item9).Year;
            // The Local cache is checked first, so a sequence created earlier in this loop but not
            // yet saved is reused rather than created again for the same year.
            var sequence = _db.Sequences.Local.FirstOrDefault(s => s.Code == WorkOrderSequenceCode && s.Year == year)
                ?? await _db.Sequences.FirstOrDefaultAsync(s => s.Code == WorkOrderSequenceCode && s.Year == year, cancellationToken);
            if (sequence is null)
            {
                sequence = new Sequence { Code = WorkOrderSequenceCode, Year = year, NextNumber = 1 };
                _db.Sequences.Add(sequence);
            }
            // The number is zero-padded to four digits: NextNumber 7 gives "0007", and values
            // above 9999 print more digits.
            numbers[i] = string.Create(CultureInfo.InvariantCulture, $"{WorkOrderSequenceCode}-{year}-{sequence.NextNumber:0000}");
            // The counter is changed on the tracked entity, so it is stored when the context
            // saves.
            sequence.NextNumber++;
        }
        return numbers;
    }

    /// <summary>
    /// Doses pédiatriques (RG-M04-011) : ajoute les règles du catalogue absentes par
    /// (INN, voie, concentration) ; n'en modifie aucune.
    /// </summary>
    private async Task MergeDoseCalculatorRulesAsync(CancellationToken cancellationToken)
    {
        // Only the three key columns are loaded to build the set of existing keys.
        var existing = await _db.DoseCalculatorRules
            .Select(r => new { r.Inn, r.Route, r.ConcentrationLabel })
            .ToListAsync(cancellationToken);
        var existingKeys = new HashSet<string>(
            existing.Select(r => DoseCalculatorRuleKey(r.Inn, r.Route, r.ConcentrationLabel)),
            StringComparer.Ordinal);

        foreach (var row in DoseCalculatorRuleRows)
        {
            // Existing rules are never updated; only missing keys are added.
            if (existingKeys.Contains(DoseCalculatorRuleKey(row.Inn, row.Route, row.ConcentrationLabel)))
                continue;
            _db.DoseCalculatorRules.Add(new DoseCalculatorRule
            {
                Inn = row.Inn,
                Route = row.Route,
                ConcentrationLabel = row.ConcentrationLabel,
                ConcentrationMgPerMl = row.ConcentrationMgPerMl,
                MinWeightKg = row.MinWeightKg,
                MaxWeightKg = row.MaxWeightKg,
                MgPerKgPerDayMin = row.MgPerKgPerDayMin,
                MgPerKgPerDayMax = row.MgPerKgPerDayMax,
                DosesPerDay = row.DosesPerDay,
                MaxMgPerDay = row.MaxMgPerDay,
                Notes = "Posologie de référence pédiatrique — donnée modifiable, responsabilité du prescripteur (RG-M04-011)"
            });
        }
    }
}
