/*
 * Drives appointments, the agenda, the no-show sweep and the waiting queue through the HTTP API of
 * the shared ServerFixture. Each test creates its own patients, each with a different phone
 * number. Successful replies are deserialised by Call. Refusals are checked on the raw text from
 * Send, which starts with the status code and carries the error code. Dates come from the
 * fixture's controllable clock, which the sweep test moves forward and then back. The queue tests
 * also listen on the SignalR events hub over a raw WebSocket to see the pushed notifications.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Appointments;
using Status = SelvoMex.Domain.Enums.AppointmentStatus;

namespace SelvoMex.Tests.Server;

/// <summary>Appointments and agenda (M02), the no-show sweep, and the waiting room (M03).</summary>
public sealed class AgendaTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Today plus a day offset, at hour:00; At(40, 10) is 10:00 forty days ahead. The tests use
    /// different day offsets, so their bookings fall on different days.
    /// </summary>
    private DateTime At(int days, int hour) => server.Clock.Today.AddDays(days).ToDateTime(new TimeOnly(hour, 0));

    private async Task<(HttpClient C, int Patient, int Practitioner)> ArrangeAsync(string phone)
    {
        var c = await server.SignInAsync();
        var patient = await c.CreatePatientAsync("Rdv", "Test", phone);
        // Uses the first practitioner the API lists.
        return (c, patient.Id, (await c.Call<List<PractitionerDto>>("GET", "/api/practitioners"))[0].Id);
    }

    /// <summary>
    /// Every booking lasts 30 minutes, and force is sent as ForceDoubleBooking.
    /// </summary>
    private static async Task<AppointmentDto> BookAsync(HttpClient c, int patient, int practitioner, DateTime start, bool force = false, bool reminder = false) =>
        (await c.Call<AppointmentSaveResultDto>("POST", "/api/appointments",
            new CreateAppointmentRequest(patient, practitioner, start, start.AddMinutes(30), "Contrôle", reminder, force))).Appointment;

    [Fact]
    public async Task Appointment_is_booked_moved_and_cancelled()
    {
        var (c, p, pr) = await ArrangeAsync("0541 00 00 01");
        var booked = await BookAsync(c, p, pr, At(40, 10));
        Assert.Equal(Status.Planned, booked.Status);
        // Moves the appointment to 11:00–12:00 on day 41; the one-day listing below must show the
        // new start.
        await c.Call<AppointmentSaveResultDto>("PUT", $"/api/appointments/{booked.Id}", new UpdateAppointmentRequest(p, pr, At(41, 11), At(41, 12)));
        var day = $"{At(41, 0):yyyy-MM-dd}";
        Assert.Equal(At(41, 11), (await c.Call<List<AppointmentListItemDto>>("GET", $"/api/appointments?from={day}&to={day}")).Single(a => a.Id == booked.Id).StartAt);

        // The cancellation reason travels in the query string and is returned on the cancelled
        // appointment.
        var cancelled = await c.Call<AppointmentDto>("DELETE", $"/api/appointments/{booked.Id}?reason=Empêchement");
        Assert.Equal((Status.Cancelled, "Empêchement"), (cancelled.Status, cancelled.CancelReason));
        // The same delete without a reason is refused with ERR-M02-06.
        Assert.Contains("ERR-M02-06", await c.Send("DELETE", $"/api/appointments/{(await BookAsync(c, p, pr, At(41, 15))).Id}"));
    }

    [Fact]
    public async Task Booking_refuses_a_practitioner_clash_unless_forced()
    {
        var (c, p, pr) = await ArrangeAsync("0541 00 00 02");
        var other = (await c.CreatePatientAsync("Rdv", "Autre", "0541 00 00 03")).Id;
        var first = await BookAsync(c, p, pr, At(42, 14));
        // Starts fifteen minutes into the first booking (14:15–15:00 against 14:00–14:30).
        var clash = new CreateAppointmentRequest(other, pr, At(42, 14).AddMinutes(15), At(42, 15));
        // The lookahead requires ERR-M02-04 anywhere in the body, while the rest pins the 409
        // status and the first conflict's id.
        Assert.Matches($"^409(?=.*ERR-M02-04).*\"conflicts\":\\[{{\"id\":{first.Id},", await c.Send("POST", "/api/appointments", clash));
        // The first booking is stretched to 14:00–15:00, so the clash window is still fully
        // covered.
        await c.Call<AppointmentSaveResultDto>("PUT", $"/api/appointments/{first.Id}", new UpdateAppointmentRequest(p, pr, At(42, 14), At(42, 15)));

        // Forcing is accepted but returns the ERR-M02-05 warning.
        var forced = await c.Call<AppointmentSaveResultDto>("POST", "/api/appointments", clash with { PatientId = p, ForceDoubleBooking = true });
        Assert.Contains("ERR-M02-05", forced.Warnings);
        // With both overlapping appointments cancelled, the final unforced booking succeeds.
        await c.Send("DELETE", $"/api/appointments/{first.Id}?reason=x");
        await c.Send("DELETE", $"/api/appointments/{forced.Appointment.Id}?reason=x");
        await c.Call<AppointmentSaveResultDto>("POST", "/api/appointments", clash); // cancelled ones free the slot
    }

    [Fact]
    public async Task Appointment_status_follows_its_cycle()
    {
        var (c, p, pr) = await ArrangeAsync("0541 00 00 04");
        // Only today's appointment can reach Honored; the far-future one is refused with
        // ERR-M02-07.
        var today = await BookAsync(c, p, pr, At(0, 7), force: true);
        var later = await BookAsync(c, p, pr, At(43, 9));
        Task<string> Change(int id, Status to, string? reason = null) =>
            c.Send("POST", $"/api/appointments/{id}/status", new ChangeAppointmentStatusRequest(to, reason));

        Assert.StartsWith("200", await Change(today.Id, Status.Confirmed));
        Assert.StartsWith("200", await Change(today.Id, Status.Honored));
        // Once Honored, the appointment can no longer be cancelled (409).
        Assert.StartsWith("409", await Change(today.Id, Status.Cancelled, "Trop tard"));
        Assert.Contains("ERR-M02-07", await Change(later.Id, Status.Honored));

        // Booking three days back is accepted, but editing a past appointment is refused with
        // ERR-M02-08.
        var past = await BookAsync(c, p, pr, At(-3, 9));
        Assert.Contains("ERR-M02-08", await c.Send("PUT", $"/api/appointments/{past.Id}", new UpdateAppointmentRequest(p, pr, At(44, 9), At(44, 10))));
        // A zero-length slot, with start equal to end, is refused with ERR-M02-03.
        Assert.Contains("ERR-M02-03", await c.Send("POST", "/api/appointments", new CreateAppointmentRequest(p, pr, At(44, 9), At(44, 9))));
    }

    [Fact]
    public async Task Agenda_shows_the_practitioners_and_the_days_appointments()
    {
        var (c, p, pr) = await ArrangeAsync("0541 00 00 05");
        var booked = await BookAsync(c, p, pr, At(45, 16));
        // The agenda for day 45, filtered to this practitioner, holds exactly this one
        // appointment.
        var agenda = await c.Call<AgendaDto>("GET", $"/api/agenda?from={At(45, 0):yyyy-MM-dd}&practitionerId={pr}");
        Assert.Contains(agenda.Practitioners, x => x.Id == pr);
        Assert.Equal(booked.Id, Assert.Single(agenda.Appointments).Id);
    }

    [Fact]
    public async Task No_show_sweep_marks_the_appointments_still_planned_after_their_day()
    {
        var (c, p, pr) = await ArrangeAsync("0541 00 00 06");
        var missed = await BookAsync(c, p, pr, At(1, 7), force: true);
        var cancelled = await BookAsync(c, p, pr, At(1, 8), force: true);
        var next = await BookAsync(c, p, pr, At(2, 7), force: true);
        await c.Send("DELETE", $"/api/appointments/{cancelled.Id}?reason=x");

        // After two days, day 1 is past but day 2 is today. Only the still-Planned day-1
        // appointment should become NoShow; the cancelled one and the day-2 one keep their status.
        server.Clock.Advance(TimeSpan.FromDays(2));
        try
        {
            // The sweep is called directly on the service, resolved from a new DI scope.
            using var scope = server.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAppointmentService>().ApplyNoShowSweepAsync();
        }
        finally
        {
            // Rewinds the clock even if the sweep throws, so later tests on the fixture see the
            // original day.
            server.Clock.Advance(TimeSpan.FromDays(-2));
        }

        async Task<Status> StatusOf(AppointmentDto a) => (await c.Call<AppointmentDto>("GET", $"/api/appointments/{a.Id}")).Status;
        Assert.Equal([Status.NoShow, Status.Cancelled, Status.Planned], [await StatusOf(missed), await StatusOf(cancelled), await StatusOf(next)]);
    }

    /// <summary>A workstation on the events hub (SignalR JSON over a WebSocket): waits for a pushed message that matches.</summary>
    private async Task<Func<Func<string, bool>, Task>> ListenAsync(HttpClient c)
    {
        // The bearer token from the client's Authorization header is passed as the access_token
        // query parameter.
        var socket = await server.Server.CreateWebSocketClient().ConnectAsync(
            new Uri($"ws://localhost/hubs/events?access_token={c.DefaultRequestHeaders.Authorization!.Parameter}"), default);
        // SignalR JSON protocol handshake, terminated by the 0x1E record separator.
        await socket.SendAsync("{\"protocol\":\"json\",\"version\":1}\u001e"u8.ToArray(), WebSocketMessageType.Text, true, default);
        var received = new StringBuilder();
        // Received text accumulates and is split on 0x1E at each check. A message split across
        // frames matches only once complete, and messages already received stay available to later
        // waits.
        async Task WaitFor(Func<string, bool> match)
        {
            // If no matching message arrives within 10 seconds, ReceiveAsync is cancelled and the
            // test fails.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var buffer = new byte[16384];
            while (!received.ToString().Split('\u001e').Any(match))
            {
                var read = await socket.ReceiveAsync(buffer, timeout.Token);
                received.Append(Encoding.UTF8.GetString(buffer, 0, read.Count));
            }
        }

        // The server answers the handshake with an empty JSON object; waiting for it makes sure
        // the connection is ready before the test acts.
        await WaitFor(m => m == "{}");
        return WaitFor;
    }

    [Fact]
    public async Task Patient_joins_the_queue_with_a_ticket_is_called_and_settled()
    {
        var (c, p, _) = await ArrangeAsync("0541 00 00 07");
        var other = (await c.CreatePatientAsync("Rdv", "Suivant", "0541 00 00 08")).Id;
        var hub = await ListenAsync(c);
        var before = await c.Call<WaitingQueueDayDto>("GET", "/api/waiting-queue");
        // The next ticket follows the day's highest ticket, active or historical;
        // DefaultIfEmpty(0) covers a day with no entries.
        var lastTicket = before.Entries.Concat(before.History).Select(e => e.TicketNumber).DefaultIfEmpty(0).Max();
        Assert.DoesNotContain(before.Entries, e => e.TicketNumber == 0); // the demo queue's own tickets
        await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(p));
        var day = await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(other));
        var (entry, second) = (day.Entries.Single(e => e.PatientId == p), day.Entries.Single(e => e.PatientId == other));
        // Consecutive joins get consecutive ticket numbers.
        Assert.Equal((lastTicket + 1, lastTicket + 2), (entry.TicketNumber, second.TicketNumber));
        await hub(m => m.Contains("WaitingQueueChanged") && m.Contains($"\"entryId\":{second.Id},\"patientId\":{other},\"ticketNumber\":{second.TicketNumber}"));

        // Calling sets the entry to Called and pushes a PatientCall message carrying its ticket.
        day = await c.Call<WaitingQueueDayDto>("POST", $"/api/waiting-queue/{entry.Id}/call");
        Assert.Equal(WaitingStatus.Called, day.Entries.Single(e => e.Id == entry.Id).Status);
        await hub(m => m.Contains("\"target\":\"PatientCall\"") && m.Contains($"\"ticketNumber\":{entry.TicketNumber}"));
        await c.Call<WaitingQueueDayDto>("POST", $"/api/waiting-queue/{entry.Id}/status", new ChangeWaitingStatusRequest(WaitingStatus.InConsultation));
        // One settle request applies a final status to several entries at once.
        await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue/settle",
            new SettleWaitingQueueRequest([new(entry.Id, WaitingStatus.Done), new(second.Id, WaitingStatus.Removed)]));

        // Done and Removed entries leave Entries and appear in History instead.
        day = await c.Call<WaitingQueueDayDto>("GET", $"/api/waiting-queue?date={server.Clock.Today:yyyy-MM-dd}");
        Assert.DoesNotContain(day.Entries, e => e.PatientId == p || e.PatientId == other);
        Assert.Equal([WaitingStatus.Done, WaitingStatus.Removed], day.History.Where(e => e.Id == entry.Id || e.Id == second.Id).OrderBy(e => e.Id).Select(e => e.Status));
        // The previous day's queue is returned as read-only.
        Assert.True((await c.Call<WaitingQueueDayDto>("GET", $"/api/waiting-queue?date={server.Clock.Today.AddDays(-1):yyyy-MM-dd}")).IsReadOnly);
    }

    [Fact]
    public async Task Queue_is_reordered_with_emergencies_ahead()
    {
        var (c, p, _) = await ArrangeAsync("0541 00 00 09");
        await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(p));
        var day = await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest((await c.CreatePatientAsync("Rdv", "Urgent", "0541 00 00 10")).Id));
        var urgent = day.Entries.Single(e => e.PatientFullName == "Rdv Urgent").Id;
        // Flagging an emergency moves the entry into the leading block of emergency entries.
        day = await c.Call<WaitingQueueDayDto>("POST", $"/api/waiting-queue/{urgent}/emergency", new ChangeWaitingEmergencyRequest(true));
        Assert.Contains(day.Entries.TakeWhile(e => e.IsEmergency), e => e.Id == urgent);

        // Reversing the order puts ordinary entries ahead of the emergency, which is refused with
        // ERR-M03-07; a list missing an id is refused with 409.
        var ordinaryFirst = day.Entries.Select(e => e.Id).Reverse().ToList();
        Assert.Contains("ERR-M03-07", await c.Send("POST", "/api/waiting-queue/reorder", new ReorderWaitingQueueRequest(ordinaryFirst)));
        Assert.StartsWith("409", await c.Send("POST", "/api/waiting-queue/reorder", new ReorderWaitingQueueRequest(ordinaryFirst[1..])));
        // A valid order puts emergencies first, then descending Rank; the reply must list entries
        // exactly in the order sent.
        var order = day.Entries.OrderBy(e => !e.IsEmergency).ThenByDescending(e => e.Rank).Select(e => e.Id).ToList();
        Assert.Equal(order, (await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue/reorder", new ReorderWaitingQueueRequest(order))).Entries.Select(e => e.Id));
    }

    [Fact]
    public async Task Queue_refuses_moves_its_rules_forbid()
    {
        var (c, p, _) = await ArrangeAsync("0541 00 00 11");
        var gone = (await c.CreatePatientAsync("Rdv", "Parti", "0541 00 00 12")).Id;
        await c.Send("DELETE", $"/api/patients/{gone}");
        var entry = (await c.Call<WaitingQueueDayDto>("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(p))).Entries.Single(e => e.PatientId == p).Id;
        // A patient already in the queue gives ERR-M03-02, and a deleted patient gives ERR-M03-06.
        Assert.Contains("ERR-M03-02", await c.Send("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(p)));
        Assert.Contains("ERR-M03-06", await c.Send("POST", "/api/waiting-queue", new AddWaitingQueueEntryRequest(gone)));
        // A waiting entry cannot go straight to Done (ERR-M03-05).
        Assert.Contains("ERR-M03-05", await c.Send("POST", $"/api/waiting-queue/{entry}/status", new ChangeWaitingStatusRequest(WaitingStatus.Done)));

        var reception = server.CreateClient();
        // Same credentials, but a new workstation id and the Reception role, so the 403 on calling
        // follows from the workstation role.
        var login = await reception.PostAsJsonAsync("/api/auth/login", new LoginRequest("admin", "admin1234", Guid.NewGuid(), WorkstationRole.Reception));
        reception.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await login.Content.ReadFromJsonAsync<LoginResultDto>())!.Token);
        Assert.StartsWith("403", await reception.Send("POST", $"/api/waiting-queue/{entry}/call"));

        await c.Call<WaitingQueueDayDto>("POST", $"/api/waiting-queue/{entry}/status", new ChangeWaitingStatusRequest(WaitingStatus.InConsultation));
        // An entry in consultation can be neither removed (ERR-M03-04) nor called again
        // (ERR-M03-03).
        Assert.Contains("ERR-M03-04", await c.Send("POST", $"/api/waiting-queue/{entry}/status", new ChangeWaitingStatusRequest(WaitingStatus.Removed)));
        Assert.Contains("ERR-M03-03", await c.Send("POST", $"/api/waiting-queue/{entry}/call"));
    }
}
