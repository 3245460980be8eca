/*
 * Exercises reminders, the notification inbox and the default lead-days setting through the API.
 * The reminder sweep is called directly from the server's services instead of waiting for its
 * background worker. Tests move the shared fixture clock only inside SweepAsync, which always puts
 * it back. Because every test in the class shares one server and one inbox, notifications are
 * filtered by reminder id, and sweep counts are asserted only where nothing else can be pending.
 */
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Reminders;

namespace SelvoMex.Tests.Server;

/// <summary>Reminders and the notification inbox (M12), the lead-days rule, and the reminder sweep.</summary>
public sealed class ReminderTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// This is the fixture clock's date. Outside SweepAsync its offset is back to where it was, so
    /// due dates built from it match what the server sees between sweeps.
    /// </summary>
    private DateOnly Today => server.Clock.Today;

    /// <summary>
    /// Passing null for the category or lead days lets the server apply its defaults: Other for the
    /// category, and the configured lead days.
    /// </summary>
    private static Task<ReminderRowDto> CreateAsync(HttpClient c, string title, ReminderCategory? category, DateOnly due, int? leadDays) =>
        c.Call<ReminderRowDto>("POST", "/api/reminders", new SaveReminderRequest(title, category, due, leadDays));

    /// <summary>What <c>ReminderSweepWorker</c> runs, the clock moved by <paramref name="later"/> meanwhile.</summary>
    private async Task<int> SweepAsync(TimeSpan later = default)
    {
        // The offset is added before the sweep and removed in finally, even when the sweep throws.
        // Other tests on the shared fixture therefore never see a moved clock. With the default
        // zero span both steps do nothing.
        server.Clock.Advance(later);
        try
        {
            // The sweep service is resolved from a fresh scope, and the count it returns is passed
            // back to the caller.
            using var scope = server.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<ReminderSweepService>().SweepAsync();
        }
        finally
        {
            server.Clock.Advance(-later);
        }
    }

    /// <summary>
    /// The inbox is shared across the class, so only notifications tied to the given reminder are
    /// kept.
    /// </summary>
    private static async Task<List<NotificationDto>> NotificationsAsync(HttpClient c, int reminderId) =>
        (await c.Call<NotificationListDto>("GET", "/api/notifications")).Items.Where(n => n.ReminderId == reminderId).ToList();

    [Fact]
    public async Task Reminder_is_created_listed_changed_done_and_deleted()
    {
        var c = await server.SignInAsync();
        var r = await CreateAsync(c, "Commander des lingettes", null, Today.AddDays(3), 5);
        Assert.Equal((ReminderCategory.Other, ReminderState.DueSoon), (r.Category, r.State));
        Assert.Equal(r.Id, Assert.Single(await c.Call<List<ReminderRowDto>>("GET", "/api/reminders?search=lingettes")).Id);
        var changed = await c.Call<ReminderRowDto>("PUT", $"/api/reminders/{r.Id}", new SaveReminderRequest("Masques", ReminderCategory.Laboratory, Today.AddDays(30), 5));
        Assert.Equal(ReminderState.Upcoming, changed.State);

        // A reminder marked done drops out of the default list but still appears with includeDone.
        // After the delete it is gone from both lists.
        Assert.Equal(ReminderState.Done, (await c.Call<ReminderRowDto>("POST", $"/api/reminders/{r.Id}/done", new SetReminderDoneRequest(true))).State);
        Assert.DoesNotContain(await c.Call<List<ReminderRowDto>>("GET", "/api/reminders"), x => x.Id == r.Id);
        Assert.Contains(await c.Call<List<ReminderRowDto>>("GET", "/api/reminders?includeDone=true"), x => x.Id == r.Id);
        Assert.StartsWith("204", await c.Send("DELETE", $"/api/reminders/{r.Id}"));
        Assert.DoesNotContain(await c.Call<List<ReminderRowDto>>("GET", "/api/reminders?includeDone=true"), x => x.Id == r.Id);

        // A blank title and a due date in the past are each refused with their own code.
        Assert.Contains("ERR-M12-01", await c.Send("POST", "/api/reminders", new SaveReminderRequest(" ", null, Today, 1)));
        Assert.Contains("ERR-M12-02", await c.Send("POST", "/api/reminders", new SaveReminderRequest("Hier", null, Today.AddDays(-1), 1)));
    }

    [Fact]
    public async Task Changed_lead_days_rule_applies_to_new_reminders()
    {
        var c = await server.SignInAsync();
        // Setting the default to 2 days persists for every later test in this class that leaves
        // lead days null.
        await c.Call<ReminderSettingsDto>("PUT", "/api/settings/reminders", new SaveReminderSettingsRequest(2));
        Assert.Equal(2, (await c.Call<ReminderSettingsDto>("GET", "/api/settings/reminders")).DefaultLeadDays);
        // With no lead days given, the reminder takes the new default of 2. Being due in 5 days,
        // it is still Upcoming.
        var r = await CreateAsync(c, "Renouveler l'assurance", ReminderCategory.Insurance, Today.AddDays(5), null);
        Assert.Equal((2, ReminderState.Upcoming), (r.LeadDays, r.State));
        // 366 lead days is refused both as the cabinet default and on a single reminder.
        Assert.StartsWith("400", await c.Send("PUT", "/api/settings/reminders", new SaveReminderSettingsRequest(366)));
        Assert.Contains("ERR-M12-03", await c.Send("POST", "/api/reminders", new SaveReminderRequest("Loin", null, Today, 366)));
    }

    [Fact]
    public async Task Sweep_run_twice_creates_each_due_reminder_once()
    {
        var c = await server.SignInAsync();
        // One reminder is due in 2 days with 3 lead days, so it is inside its window. The other is
        // due in 20 days with 1 lead day and stays outside it.
        var due = await CreateAsync(c, "Payer le loyer", ReminderCategory.Administrative, Today.AddDays(2), 3);
        var later = await CreateAsync(c, "Révision autoclave", ReminderCategory.Other, Today.AddDays(20), 1);
        // The first sweep may also notify reminders from other tests, so its count is not checked.
        // A second sweep at the same time must create nothing.
        await SweepAsync();
        Assert.Equal(0, await SweepAsync());
        Assert.Single(await NotificationsAsync(c, due.Id));
        Assert.Empty(await NotificationsAsync(c, later.Id));

        // After 19 days the later reminder is 1 day away, matching its lead, and gets notified.
        // Each sweep restores the clock, so both sweeps run at the same moved time. Each reminder
        // still has exactly one notification.
        await SweepAsync(TimeSpan.FromDays(19));
        await SweepAsync(TimeSpan.FromDays(19));
        Assert.Single(await NotificationsAsync(c, later.Id));
        Assert.Single(await NotificationsAsync(c, due.Id));
    }

    [Fact]
    public async Task Notification_is_read_snoozed_and_dismissed()
    {
        var c = await server.SignInAsync();
        // Due today with zero lead days, the reminder is notified by the next sweep.
        var r = await CreateAsync(c, "Appeler le labo", ReminderCategory.Laboratory, Today, 0);
        await SweepAsync();
        var n = Assert.Single(await NotificationsAsync(c, r.Id));
        Assert.StartsWith("204", await c.Send("POST", $"/api/notifications/{n.Id}/read"));
        Assert.Equal(NotificationStatus.Read, (await NotificationsAsync(c, r.Id))[0].Status);
        // After a one-hour snooze, a sweep two hours later finds the snooze elapsed and makes the
        // notification Unread again.
        Assert.StartsWith("204", await c.Send("POST", $"/api/notifications/{n.Id}/snooze", new SnoozeNotificationRequest(SnoozeDuration.OneHour)));
        Assert.Equal(NotificationStatus.Snoozed, (await NotificationsAsync(c, r.Id))[0].Status);
        await SweepAsync(TimeSpan.FromHours(2));
        Assert.Equal(NotificationStatus.Unread, (await NotificationsAsync(c, r.Id))[0].Status);
        // A dismissed notification no longer appears in the inbox.
        Assert.StartsWith("204", await c.Send("POST", $"/api/notifications/{n.Id}/dismiss"));
        Assert.Empty(await NotificationsAsync(c, r.Id));

        Assert.StartsWith("204", await c.Send("POST", "/api/notifications/read-all"));
        Assert.Equal(0, (await c.Call<NotificationListDto>("GET", "/api/notifications?unread=true")).BadgeCount);
        var secretary = await server.SignInAsync("demo.secretaire", "demo1234");
        // The secretary may not clear the inbox and gets ERR-M12-06. The admin's clear succeeds
        // and empties it.
        Assert.Contains("ERR-M12-06", await secretary.Send("POST", "/api/notifications/clear"));
        Assert.StartsWith("204", await c.Send("POST", "/api/notifications/clear"));
        Assert.Empty((await c.Call<NotificationListDto>("GET", "/api/notifications")).Items);
    }

    [Fact]
    public async Task Private_and_appointment_reminders_are_guarded()
    {
        var c = await server.SignInAsync();
        var secretary = await server.SignInAsync("demo.secretaire", "demo1234");
        // A Private reminder is hidden from the secretary's list, and the secretary gets 403 when
        // trying to delete it.
        var secret = await CreateAsync(c, "Prime du personnel", ReminderCategory.Private, Today.AddDays(9), 1);
        Assert.DoesNotContain(await secretary.Call<List<ReminderRowDto>>("GET", "/api/reminders"), x => x.Id == secret.Id);
        Assert.StartsWith("403", await secretary.Send("DELETE", $"/api/reminders/{secret.Id}"));

        // An appointment with a reminder asked gets, from the sweep, a linked reminder that is notified and read-only.
        var patient = await c.CreatePatientAsync("Rappel", "Rdv", "0542 00 00 01");
        var practitioner = (await c.Call<List<PractitionerDto>>("GET", "/api/practitioners"))[0].Id;
        // The appointment is booked for tomorrow at 07:00 for 15 minutes with a reminder
        // requested. ForceDoubleBooking is set on the request.
        var start = Today.AddDays(1).ToDateTime(new TimeOnly(7, 0));
        var booked = await c.Call<AppointmentSaveResultDto>("POST", "/api/appointments",
            new CreateAppointmentRequest(patient.Id, practitioner, start, start.AddMinutes(15), ReminderOptIn: true, ForceDoubleBooking: true));
        await SweepAsync();
        // The sweep creates a reminder linked to the appointment's id and notifies it. Marking
        // that linked reminder done or deleting it is refused.
        var linked = (await c.Call<List<ReminderRowDto>>("GET", "/api/reminders")).Single(x => x.LinkedEntityId == booked.Appointment.Id);
        Assert.Single(await NotificationsAsync(c, linked.Id));
        Assert.Contains("ERR-M12-04", await c.Send("POST", $"/api/reminders/{linked.Id}/done", new SetReminderDoneRequest(true)));
        Assert.Contains("ERR-M12-05", await c.Send("DELETE", $"/api/reminders/{linked.Id}"));
    }
}
