/*
 * Exercises the laboratory and work order HTTP API of the test server that ServerFixture hosts,
 * plus the overdue sweep, which is called directly through IWorkOrderService. Each test signs in
 * and uses ArrangeAsync to create its own laboratory and patient under a distinct name. It then
 * drives an order through the endpoints and checks either the returned DTOs or the refusal status
 * and error code via the Http helpers. One ServerFixture is shared by the whole class, so
 * advancing its Clock in the overdue test also moves Today for any test that runs after it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.WorkOrders;

namespace SelvoMex.Tests.Server;

/// <summary>Small HTTP helpers shared by the work order, stock, dashboard and backup tests.</summary>
internal static class Http
{
    /// <summary>Asserts the refusal's status and error code; returns its body.</summary>
    public static async Task<string> RefusedAsync(this Task<HttpResponseMessage> response, HttpStatusCode status, string errorCode)
    {
        var refused = await response;
        var body = await refused.Content.ReadAsStringAsync();
        Assert.Equal(status, refused.StatusCode);
        // This is a substring match on the raw body, so it passes wherever the code appears in the
        // response, not only in a particular error field.
        Assert.Contains(errorCode, body);
        return body;
    }

    public static async Task<T> OkAsync<T>(this Task<HttpResponseMessage> response)
    {
        var ok = await response;
        // Putting the status and body in the failure message shows the server's own refusal text
        // when a step that should succeed does not.
        Assert.True(ok.IsSuccessStatusCode, $"{ok.StatusCode} {await ok.Content.ReadAsStringAsync()}");
        // The null-forgiving operator only silences the compiler, so a JSON null body surfaces
        // later as a NullReferenceException rather than here.
        return (await ok.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>A new patient's id.</summary>
    public static async Task<int> CreatePatientAsync(HttpClient client, string firstName) =>
        (await client.PostAsJsonAsync("/api/patients", new CreatePatientRequest("Testeur", firstName, "0550123456", ConfirmDuplicate: true))
            .OkAsync<JsonElement>()).GetProperty("id").GetInt32();
}

/// <summary>Laboratory work orders and laboratories (M09), and the overdue sweep of LabOverdueWorker.</summary>
public sealed class WorkOrderTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The name is used both as the laboratory suffix and as the patient's first name, keeping each
    /// test's laboratory distinct, since duplicate laboratory names are refused.
    /// </summary>
    private async Task<(HttpClient Client, int PatientId, int LaboratoryId)> ArrangeAsync(string name)
    {
        var client = await server.SignInAsync();
        var laboratory = await client.PostAsJsonAsync("/api/laboratories", new SaveLaboratoryRequest("Labo " + name, null, null, null)).OkAsync<LaboratoryDto>();
        return (client, await Http.CreatePatientAsync(client, name), laboratory.Id);
    }

    /// <summary>
    /// Leaving promised null lets the server choose the date (Today plus 7 days, as the creation
    /// test asserts), and teeth defaults to "11,21", which later assertions rely on.
    /// </summary>
    private static SaveWorkOrderRequest Order(int patientId, int laboratoryId, DateOnly? promised = null, string teeth = "11,21") =>
        new(patientId, laboratoryId, null, "Couronne céramique", "Zircone", "A2", teeth, null, promised, 1_500_000, null);

    private static async Task<int> CreateAsync(HttpClient client, SaveWorkOrderRequest request) =>
        (await client.PostAsJsonAsync("/api/work-orders", request).OkAsync<WorkOrderDetailDto>()).Row.Id;

    private static Task<HttpResponseMessage> StatusAsync(HttpClient client, int id, WorkOrderStatus target, string? reason = null) =>
        client.PostAsJsonAsync($"/api/work-orders/{id}/status", new ChangeWorkOrderStatusRequest(target, null, null, reason));

    [Fact]
    public async Task Laboratories_are_created_renamed_and_deactivated()
    {
        var (client, patientId, laboratoryId) = await ArrangeAsync("Alpha");
        var renamed = await client.PutAsJsonAsync($"/api/laboratories/{laboratoryId}", new SaveLaboratoryRequest("Labo Alpha Dentaire", "021000000", null, null)).OkAsync<LaboratoryDto>();
        Assert.Equal("Labo Alpha Dentaire", renamed.Name);
        // Differing only in letter case still counts as the same name, so the server answers
        // Conflict.
        await client.PostAsJsonAsync("/api/laboratories", new SaveLaboratoryRequest("labo alpha DENTAIRE", null, null, null))
            .RefusedAsync(HttpStatusCode.Conflict, WorkOrderErrorCodes.LaboratoryNameTaken);

        // Deactivation hides the laboratory from the default list but not from
        // includeInactive=true, and a new order naming an inactive laboratory is refused as if no
        // laboratory were given.
        await client.PostAsync($"/api/laboratories/{laboratoryId}/active?isActive=false", null).OkAsync<LaboratoryDto>();
        Assert.DoesNotContain(await client.GetFromJsonAsync<LaboratoryDto[]>("/api/laboratories"), l => l.Id == laboratoryId);
        Assert.Contains(await client.GetFromJsonAsync<LaboratoryDto[]>("/api/laboratories?includeInactive=true"), l => l.Id == laboratoryId);
        await client.PostAsJsonAsync("/api/work-orders", Order(patientId, laboratoryId)).RefusedAsync(HttpStatusCode.BadRequest, WorkOrderErrorCodes.LaboratoryRequired);
    }

    [Fact]
    public async Task Work_orders_are_created_listed_read_updated_and_deleted()
    {
        var (client, patientId, laboratoryId) = await ArrangeAsync("Beta");
        var created = (await client.PostAsJsonAsync("/api/work-orders", Order(patientId, laboratoryId)).OkAsync<WorkOrderDetailDto>()).Row;
        Assert.Equal((WorkOrderStatus.Draft, server.Clock.Today.AddDays(7)), (created.Status, created.PromisedDate)); // seeded default delay

        var list = await client.GetFromJsonAsync<WorkOrderListDto>($"/api/work-orders?query={created.Number}");
        Assert.Equal(created.Id, Assert.Single(list!.Rows).Id);

        // The input "36, 36,37" comes back as "36,37", so the server trims spaces and drops the
        // repeated tooth when saving.
        await client.PutAsJsonAsync($"/api/work-orders/{created.Id}", Order(patientId, laboratoryId, teeth: "36, 36,37") with { WorkType = "Bridge" }).OkAsync<WorkOrderDetailDto>();
        var read = await client.GetFromJsonAsync<WorkOrderDetailDto>($"/api/work-orders/{created.Id}");
        Assert.Equal(("Bridge", "36,37"), (read!.Row.WorkType, read.Row.TeethFdi));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/work-orders/{created.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/work-orders/{created.Id}")).StatusCode);
    }

    [Fact]
    public async Task Work_order_moves_through_its_statuses_and_is_settled()
    {
        var (client, patientId, laboratoryId) = await ArrangeAsync("Gamma");
        var id = await CreateAsync(client, Order(patientId, laboratoryId));
        // A Draft order cannot go straight to Placed, and this refusal leaves it in Draft for the
        // loop below.
        await StatusAsync(client, id, WorkOrderStatus.Placed).RefusedAsync(HttpStatusCode.Conflict, WorkOrderErrorCodes.TransitionNotAllowed);
        // These statuses must be posted in this order; each call must succeed before the next
        // transition is allowed.
        foreach (var status in new[] { WorkOrderStatus.Sent, WorkOrderStatus.Received, WorkOrderStatus.TryIn })
        {
            await StatusAsync(client, id, status).OkAsync<ChangeWorkOrderStatusResultDto>();
        }

        // Settlement is allowed once the order has been received, and the settled amount
        // (1_450_000) need not equal the order's 1_500_000 price.
        var settled = await client.PostAsJsonAsync($"/api/work-orders/{id}/settlement", new SettleWorkOrderRequest(1_450_000)).OkAsync<WorkOrderDetailDto>();
        Assert.Equal((true, 1_450_000L), (settled.Row.IsSettled, settled.SettledAmountCts));
        await client.PostAsJsonAsync($"/api/work-orders/{id}/settlement", new SettleWorkOrderRequest(1))
            .RefusedAsync(HttpStatusCode.Conflict, WorkOrderErrorCodes.AlreadySettled);

        // Placed is reachable only after settling here and offers zero further transitions; its
        // Placement lists the order's teeth parsed from "11,21" into 11 and 21.
        var placed = await StatusAsync(client, id, WorkOrderStatus.Placed).OkAsync<ChangeWorkOrderStatusResultDto>();
        Assert.Equal((WorkOrderStatus.Placed, 0), (placed.Detail.Row.Status, placed.Detail.AllowedTransitions.Count));
        Assert.Equal([11, 21], placed.Placement!.Teeth);
    }

    [Fact]
    public async Task Orders_in_production_lock_their_teeth_refuse_delete_and_early_settlement_and_cancel_needs_a_reason()
    {
        var (client, patientId, laboratoryId) = await ArrangeAsync("Delta");
        var id = await CreateAsync(client, Order(patientId, laboratoryId));
        // Settling while still Draft is refused because the work has not been received yet.
        await client.PostAsJsonAsync($"/api/work-orders/{id}/settlement", new SettleWorkOrderRequest(100))
            .RefusedAsync(HttpStatusCode.Conflict, WorkOrderErrorCodes.SettlementNeedsReception);
        await StatusAsync(client, id, WorkOrderStatus.Sent).OkAsync<ChangeWorkOrderStatusResultDto>();

        // After Sent the update still succeeds, but only the work type changes: the teeth stay
        // "11,21" instead of becoming "46".
        var locked = await client.PutAsJsonAsync($"/api/work-orders/{id}", Order(patientId, laboratoryId, teeth: "46") with { WorkType = "Inlay" }).OkAsync<WorkOrderDetailDto>();
        Assert.Equal(("Inlay", "11,21"), (locked.Row.WorkType, locked.Row.TeethFdi));
        await client.DeleteAsync($"/api/work-orders/{id}").RefusedAsync(HttpStatusCode.Conflict, WorkOrderErrorCodes.DeleteOnlyWhenDraft);
        // A reason of a single space counts as missing, so cancelling needs non-blank text.
        await StatusAsync(client, id, WorkOrderStatus.Cancelled, " ").RefusedAsync(HttpStatusCode.BadRequest, WorkOrderErrorCodes.CancelReasonRequired);
        await StatusAsync(client, id, WorkOrderStatus.Cancelled, "Patient parti").OkAsync<ChangeWorkOrderStatusResultDto>();
    }

    [Fact]
    public async Task Overdue_sweep_reports_a_sent_order_past_its_promised_date()
    {
        var (client, patientId, laboratoryId) = await ArrangeAsync("Epsilon");
        // The promised date is two days from now, so the order is not yet overdue when first
        // swept.
        var id = await CreateAsync(client, Order(patientId, laboratoryId, server.Clock.Today.AddDays(2)));
        await StatusAsync(client, id, WorkOrderStatus.Sent).OkAsync<ChangeWorkOrderStatusResultDto>();

        // Resolves the service in a scope of its own, outside any HTTP request, and runs one
        // sweep.
        async Task<IReadOnlyList<OverdueWorkOrder>> SweepAsync()
        {
            using var scope = server.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IWorkOrderService>().FlagOverdueAsync();
        }

        Assert.DoesNotContain(await SweepAsync(), o => o.WorkOrderId == id);
        // Moving the clock 5 days past creation puts the order 5 - 2 = 3 days past its promised
        // date.
        server.Clock.Advance(TimeSpan.FromDays(5));
        var overdue = Assert.Single(await SweepAsync(), o => o.WorkOrderId == id);
        Assert.Equal((patientId, laboratoryId, 3), (overdue.PatientId, overdue.LaboratoryId, overdue.DaysOverdue));
        var list = await (await server.SignInAsync()).GetFromJsonAsync<WorkOrderListDto>("/api/work-orders?overdueOnly=true"); // the first session idled out
        Assert.Contains(list!.Rows, r => r.Id == id && r.DaysOverdue == 3);
    }
}
