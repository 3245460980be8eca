/*
 * Checks SMS on an UnconfiguredSmsServer, which has neither gateway nor modem settings. The
 * provider status reports nothing available whichever provider is chosen, and queued messages wait
 * without counting attempts. The reminder test moves the fixture clock so that the reminder
 * worker's first pass falls inside the configured reminder minute. It then polls the journal for
 * the reminder that pass queued.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Workers;

namespace SelvoMex.Tests.Server;

/// <summary>SMS (M13) with neither the gateway nor the modem configured: nothing is sent, messages wait.</summary>
public sealed class SmsUnconfiguredTests(UnconfiguredSmsServer sms) : IClassFixture<UnconfiguredSmsServer>
{
    [Fact]
    public async Task With_no_provider_configured_the_status_says_so_and_messages_stay_queued()
    {
        var client = await sms.SignInAsync();
        // Either provider choice gives the same unavailable status with its French reason, since
        // neither is configured.
        foreach (var provider in new[] { "GsmModem", "HttpGateway" })
        {
            await sms.SetAsync("Sms.Provider", provider);
            var status = await client.GetFromJsonAsync<SmsProviderStatusDto>("/api/sms/balance");
            Assert.Equal(new SmsProviderStatusDto(false, provider, null, "Aucun fournisseur n'est configure."), status);
        }

        var queued = (await (await client.PostAsJsonAsync("/api/sms", new QueueSmsRequest(null, "0550123456", null!, "Bonjour", null)))
            .Content.ReadFromJsonAsync<SmsMessageRowDto>())!;
        await Task.Delay(TimeSpan.FromSeconds(3)); // three passes of the worker
        var journal = await client.GetFromJsonAsync<SmsJournalDto>("/api/sms");
        var row = journal!.Rows.Single(r => r.Id == queued.Id);
        // With no provider, the worker leaves the message Queued and counts no attempt.
        Assert.Equal((SmsStatus.Queued, 0), (row.Status, row.RetryCount));
        Assert.False(journal.IsProviderAvailable);
    }

    [Fact]
    public async Task The_reminder_worker_queues_a_reminder_for_each_of_tomorrows_appointments_at_the_reminder_hour()
    {
        // The worker's first pass comes StartupDelay after the start: the clock is moved so that it falls
        // 30 s into the reminder minute.
        var pass = sms.StartedAt + ApptReminderWorker.StartupDelay;
        // Truncates the pass time to its minute and adds one. For example, a pass at 09:14:20
        // gives 09:15:00, and the clock is then advanced 70 s so that the pass reads 09:15:30.
        var minute = new DateTime(pass.Ticks - pass.Ticks % TimeSpan.TicksPerMinute).AddMinutes(1);
        sms.Base.Clock.Advance(minute.AddSeconds(30) - pass);
        // The reminder hour becomes that minute, here 09:15.
        await sms.SetAsync("Sms.ApptReminderHour", minute.ToString("HH:mm"));
        // Tomorrow relative to the moved minute, at 10:45, so the body can be checked for both
        // date and time.
        var startAt = minute.Date.AddDays(1).AddHours(10).AddMinutes(45);
        var appointment = await sms.DbAsync(async db =>
        {
            var patient = await db.Patients.Where(p => p.Phone != "" && !p.IsDeleted).Select(p => p.Id).FirstAsync();
            // The appointment is scheduled, opted in to reminders and lasts 30 minutes, for an
            // undeleted patient with a phone.
            var entry = db.Appointments.Add(new Appointment
            {
                PatientId = patient, PractitionerId = await db.Practitioners.Select(p => p.Id).FirstAsync(),
                StartAt = startAt, EndAt = startAt.AddMinutes(30), Status = AppointmentStatus.Scheduled,
                ReminderOptIn = true, CreatedAtUtc = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
            return entry.Entity;
        });

        var client = await sms.SignInAsync();
        SmsMessageRowDto? reminder = null;
        // Polls every 2 s until the queued reminder appears or a minute of real time has passed
        // since the expected pass.
        while (reminder is null && DateTime.Now < pass.AddSeconds(60))
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            reminder = (await client.GetFromJsonAsync<SmsJournalDto>("/api/sms"))!.Rows
                .FirstOrDefault(r => r.TemplateCode == "APPT_REMINDER" && r.PatientId == appointment.PatientId && r.Status == SmsStatus.Queued);
        }

        Assert.NotNull(reminder);
        // The reminder is linked to the appointment and gives its date as dd/MM/yyyy and its time.
        Assert.Equal(("Appointment", appointment.Id), (reminder.LinkedEntityType, reminder.LinkedEntityId));
        Assert.Contains(startAt.ToString("dd/MM/yyyy"), reminder.Body);
        Assert.Contains("10:45", reminder.Body);
    }
}
