/*
 * Checks the home dashboard and the report catalogue against the seeded data of the shared
 * ServerFixture. The dashboard test takes counts, adds a patient, an appointment and a queue
 * entry, and expects each count to rise by exactly one. It also compares the receivables figure
 * with report RPT-08. The report tests call every catalogue entry over a recent period and check
 * the refusals for an unknown code, an inverted period and a role outside the report.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Dashboard;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Reports;

namespace SelvoMex.Tests.Server;

/// <summary>The home dashboard and the report catalogue (M14).</summary>
public sealed class DashboardReportTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Dashboard_shows_the_days_appointments_queue_and_receivables()
    {
        var client = await server.SignInAsync();
        var before = (await client.GetFromJsonAsync<DashboardDto>("/api/dashboard"))!;
        Assert.True(before.TodayAppointmentCount > 0 && before.WaitingCount > 0 && before.OutstandingReceivablesCts > 0); // seeded day

        // The patient is named from "Tableau", and the dashboard is later expected to show it
        // first as "Testeur Tableau".
        var patientId = await Http.CreatePatientAsync(client, "Tableau");
        var practitionerId = (await client.GetFromJsonAsync<JsonElement>("/api/practitioners"))[0].GetProperty("id").GetInt32();
        // The appointment is set at 21:00 today, and ForceDoubleBooking lets it through even if it
        // overlaps a seeded appointment.
        var start = server.Clock.Today.ToDateTime(new TimeOnly(21, 0));
        await client.PostAsJsonAsync("/api/appointments", new CreateAppointmentRequest(patientId, practitionerId, start, start.AddMinutes(30), ForceDoubleBooking: true)).OkAsync<JsonElement>();
        await client.PostAsJsonAsync("/api/waiting-queue", new AddWaitingQueueEntryRequest(patientId)).OkAsync<JsonElement>();

        var after = (await client.GetFromJsonAsync<DashboardDto>("/api/dashboard"))!;
        // The three counts are compared as one tuple, each expected to be exactly one higher than
        // before.
        Assert.Equal((before.PatientCount + 1, before.TodayAppointmentCount + 1, before.WaitingCount + 1),
            (after.PatientCount, after.TodayAppointmentCount, after.WaitingCount));
        Assert.Equal("Testeur Tableau", after.LastPatients[0].FullName);
        // The dashboard's outstanding total must match the total of the RPT-08 receivables report.
        var receivables = (await client.GetFromJsonAsync<ReportPayloadDto>("/api/reports/RPT-08"))!.Receivables!;
        Assert.Equal(receivables.TotalCts, after.OutstandingReceivablesCts);
    }

    [Fact]
    public async Task Each_report_of_the_catalogue_answers_rows_for_a_period()
    {
        var client = await server.SignInAsync();
        // The catalogue must hold exactly ten reports, so adding one means updating this count.
        Assert.Equal(10, ReportCatalog.All.Count);
        foreach (var definition in ReportCatalog.All)
        {
            var code = ReportCatalog.ToDisplayCode(definition.Code);
            // The period covers the last 120 days up to today, sent as yyyy-MM-dd.
            var payload = await client.GetAsync($"/api/reports/{code}?from={server.Clock.Today.AddDays(-120):yyyy-MM-dd}&to={server.Clock.Today:yyyy-MM-dd}").OkAsync<JsonElement>();
            Assert.Equal((int)definition.Code, payload.GetProperty("code").GetInt32());
            // Each payload must have exactly one object-valued property, the report section. The
            // first array inside that section must not be empty, and the failure message names the
            // code and the array.
            var section = Assert.Single(payload.EnumerateObject(), p => p.Value.ValueKind == JsonValueKind.Object).Value;
            var rows = section.EnumerateObject().First(p => p.Value.ValueKind == JsonValueKind.Array);
            Assert.True(rows.Value.GetArrayLength() > 0, $"{code}: no {rows.Name}");
        }
    }

    [Fact]
    public async Task Reports_refuse_an_unknown_code_an_inverted_period_and_a_role_outside_the_report()
    {
        var client = await server.SignInAsync();
        // RPT-11 lies past the ten catalogue entries and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/reports/RPT-11")).StatusCode);

        // A from date one day after the to date is refused with PeriodInverted.
        await client.GetAsync($"/api/reports/RPT-01?from={server.Clock.Today:yyyy-MM-dd}&to={server.Clock.Today.AddDays(-1):yyyy-MM-dd}")
            .RefusedAsync(HttpStatusCode.BadRequest, ReportErrorCodes.PeriodInverted);

        // The demo secretary is forbidden RPT-01 with ReportForbidden.
        var secretary = await server.SignInAsync("demo.secretaire", "demo1234");
        await secretary.GetAsync("/api/reports/RPT-01").RefusedAsync(HttpStatusCode.Forbidden, ReportErrorCodes.ReportForbidden);
    }

    [Fact]
    public async Task Report_export_is_recorded_in_the_audit_log()
    {
        var client = await server.SignInAsync();
        // The export answers 204, and the audit row it writes is then checked directly in the
        // database.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/reports/RPT-05/export", null)).StatusCode);

        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelvoMexDbContext>();
        Assert.True(await db.AuditLogs.AnyAsync(a => a.EntityType == "Report" && a.EntityId == "RPT-05" && a.Action == "Export"));
    }
}
