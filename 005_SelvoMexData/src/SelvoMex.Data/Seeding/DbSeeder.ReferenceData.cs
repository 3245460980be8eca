/*
 * Seeds reference data without duplicating it and records a demo manifest. Each seeding method
 * reads the existing natural keys into an ordinal hash set and adds only the rows whose key is
 * missing. Running it again therefore adds nothing new. New or changed entities are only tracked
 * on the context, since nothing here saves them. The manifest stores the highest Id of each mapped
 * demo table as JSON in a single setting row.
 */
using System.Text.Json;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    private async Task SeedSequencesAsync(CancellationToken cancellationToken)
    {
        // The clock is read once, so every yearly sequence seeded in this run gets the same year.
        var today = _clock.Today;
        var year = today.Year;

        var existing = (await _db.Sequences
            .Select(s => new { s.Code, s.Year })
            .ToListAsync(cancellationToken))
            .Select(s => SequenceKey(s.Code, s.Year))
            .ToHashSet(StringComparer.Ordinal);

        // Yearly counters are keyed by code and year, so the first run in a new year adds fresh
        // rows starting at 1 and leaves the old year's rows alone.
        foreach (var code in YearlySequenceCodes)
        {
            if (existing.Contains(SequenceKey(code, year)))
                continue;

            _db.Sequences.Add(new Sequence
            {
                Code = code,
                Year = year,
                NextNumber = 1
            });
        }

        // The patient counter uses year 0 as a fixed key, so only one such row is ever created and
        // its numbering carries across years.
        if (!existing.Contains(SequenceKey(PatientSequenceCode, 0)))
        {
            _db.Sequences.Add(new Sequence
            {
                Code = PatientSequenceCode,
                Year = 0,
                NextNumber = 1
            });
        }
    }

    private async Task SeedPermissionsAsync(CancellationToken cancellationToken)
    {
        var existing = (await _db.Permissions
            .Select(p => new { p.Role, p.ModuleCode })
            .ToListAsync(cancellationToken))
            .Select(p => PermissionKey(p.Role, p.ModuleCode))
            .ToHashSet(StringComparer.Ordinal);

        // Modules are numbered 1 to 18 and formatted M01 to M18. The index i - 1 means both access
        // tables need at least 18 entries.
        for (var i = 1; i <= 18; i++)
        {
            var moduleCode = $"M{i:00}";

            // The same existing-key set is passed to every call, and the presence check happens
            // before a row is added.
            AddPermissionIfMissing(UserRole.SuperAdmin, moduleCode, AccessLevel.ReadWriteDelete, existing);
            AddPermissionIfMissing(UserRole.Doctor, moduleCode, DoctorAccessByModule[i - 1], existing);
            AddPermissionIfMissing(UserRole.Secretary, moduleCode, SecretaryAccessByModule[i - 1], existing);
        }
    }

    private async Task SeedMedicationAlertRulesAsync(CancellationToken cancellationToken)
    {
        var existing = (await _db.MedicationAlertRules
            .Select(r => new { r.Inn, r.TargetInn, r.TargetHistoryType })
            .ToListAsync(cancellationToken))
            .Select(r => MedicationAlertRuleKey(r.Inn, r.TargetInn, r.TargetHistoryType))
            .ToHashSet(StringComparer.Ordinal);

        foreach (var rule in MedicationAlertRuleRows)
        {
            // The tuple is split so that only the inn, target inn and history type form the dedupe
            // key. Severity and message changes are never written to rows that already exist.
            var (inn, targetInn, historyType, severity, messageFr, messageAr) = rule;
            if (existing.Contains(MedicationAlertRuleKey(inn, targetInn, historyType)))
            {
                continue;
            }

            _db.MedicationAlertRules.Add(new MedicationAlertRule
            {
                Inn = inn,
                TargetInn = targetInn,
                TargetHistoryType = historyType,
                Severity = severity,
                MessageFr = messageFr,
                MessageAr = messageAr
            });
        }
    }

    private async Task AddDemoManifestAsync(CancellationToken cancellationToken = default)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            [DemoManifestVersionKey] = 2
        };

        // Only demo tables that are mapped in the model are queried, so a listed table with no
        // entity is skipped.
        var modeledTables = _db.Model.GetEntityTypes()
            .Select(entity => entity.GetTableName())
            .Where(name => name is not null)
            .ToHashSet(StringComparer.Ordinal)!;

        foreach (var tableName in DemoTablesInDeletionOrder.Where(modeledTables.Contains))
        {
            // COALESCE turns an empty table's null MAX into 0. The column is aliased Value because
            // SqlQueryRaw for a scalar type reads that column name.
            var sql = FormattableString.Invariant($"SELECT COALESCE(MAX(\"Id\"), 0) AS \"Value\" FROM \"{tableName}\"");
            counts[tableName] = await _db.Database
                .SqlQueryRaw<long>(sql)
                .SingleAsync(cancellationToken);
        }

        var payload = JsonSerializer.Serialize(counts);
        var existing = await _db.Settings
            .FirstOrDefaultAsync(s => s.Key == DemoManifestKey, cancellationToken);

        // The manifest row is inserted on the first run and overwritten on later runs, so only one
        // row exists per manifest key.
        if (existing is null)
        {
            _db.Settings.Add(new Setting
            {
                Key = DemoManifestKey,
                Value = payload,
                UpdatedAtUtc = _clock.UtcNow
            });
        }
        else
        {
            existing.Value = payload;
            existing.UpdatedAtUtc = _clock.UtcNow;
        }

        LogDemoManifestWritten(counts.Count);
    }
}
