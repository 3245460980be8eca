/*
 * Adds demo SMS messages for the patients in the already-built demo graph, once per database. It
 * also turns a dinar amount into a small JSON snapshot in whole centimes. The seeding only adds
 * entities to the context and does not save them here.
 */
using System.Globalization;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    private async Task SeedDemoSmsAsync(CancellationToken cancellationToken)
    {
        var demo = _demoGraph;
        // Skips when no demo graph exists or any SMS row already exists, so a rerun adds no
        // duplicates.
        if (demo == null || await _db.SmsMessages.AnyAsync(cancellationToken))
        {
            LogDemoSmsSkipped();
            return;
        }

        // Templates are loaded once and matched by exact code; an unknown code leaves the template
        // null.
        await _db.SmsTemplates.LoadAsync(cancellationToken);
        var templateByCode = _db.SmsTemplates.Local.ToDictionary(
            t => t.Code,
            StringComparer.Ordinal);
        var now = _clock.UtcNow;
        var seeded = 0;

        foreach (var demoRow in DemoSmsRows)
        {
            // Rows that point past the patient list are skipped.
            if (demoRow.PatientIndex >= demo.Patients.Count)
                continue;

            var patient = demo.Patients[demoRow.PatientIndex];
            // Only sent messages get a send time; both times fall DaysAgo days before now.
            _db.SmsMessages.Add(new SmsMessage
            {
                Patient = patient,
                PhoneNumber = patient.Phone,
                Body = demoRow.Body,
                SmsTemplate = templateByCode.GetValueOrDefault(demoRow.TemplateCode),
                Status = demoRow.Status,
                FailureReason = demoRow.FailureReason,
                RetryCount = demoRow.RetryCount,
                SentAtUtc = demoRow.Status == SmsStatus.Sent ? now.AddDays(-demoRow.DaysAgo) : null,
                CreatedAtUtc = now.AddDays(-demoRow.DaysAgo),
            });
            seeded++;
        }

        LogDemoSmsSeeded(seeded);
    }

    private static string AmountSnapshot(decimal amountDa)
    {
        // Rounds to whole centimes, with midpoints going away from zero.
        var cents = (long)Math.Round(amountDa * MoneyFormat.CentimesPerDinar, MidpointRounding.AwayFromZero);
        // The invariant culture keeps locale formatting out of the number, and the doubled braces
        // come out as literal JSON braces.
        return string.Create(CultureInfo.InvariantCulture, $"{{\"amountCts\":{cents}}}");
    }
}
