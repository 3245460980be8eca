/*
 * Covers stock over HTTP on a shared ServerFixture: items are created, moved in and out, counted
 * in a stock take, and summed in a period report. Item requests carry a unit value of 1,000 cents,
 * so values are easy to check. OkAsync checks a successful reply, and RefusedAsync checks a
 * refusal's status and error code and returns its body. The expiry test calls IStockService
 * directly in scopes of its own and advances the fixture clock, which also ages the signed-in
 * session.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Stock;

namespace SelvoMex.Tests.Server;

/// <summary>Stock items, movements, stock takes and the period report (M10), and StockExpiryWorker's sweep.</summary>
public sealed class StockTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Builds a consumable item request; the 1_000 is the unit value, since 5 units are worth 5,000
    /// cents below.
    /// </summary>
    private static SaveStockItemRequest Item(string name, double initial = 0, DateOnly? expiry = null) =>
        new(name, StockItemCategory.Consumable, "boîte", 2, expiry, 1_000, initial);

    /// <summary>
    /// Creates the item and returns its id.
    /// </summary>
    private static async Task<int> CreateAsync(HttpClient client, SaveStockItemRequest request) =>
        (await client.PostAsJsonAsync("/api/stock/items", request).OkAsync<StockItemDetailDto>()).Row.Id;

    /// <summary>
    /// Records a movement dated the fixture clock's today; confirmExpired must be set to take stock
    /// out of an expired lot.
    /// </summary>
    private Task<HttpResponseMessage> MoveAsync(HttpClient client, int id, StockMovementType type, double quantity, bool confirmExpired = false) =>
        client.PostAsJsonAsync($"/api/stock/items/{id}/movements", new CreateStockMovementRequest(type, quantity, server.Clock.Today, null, confirmExpired));

    [Fact]
    public async Task Stock_items_are_created_listed_updated_and_deactivated()
    {
        var client = await server.SignInAsync();
        var created = (await client.PostAsJsonAsync("/api/stock/items", Item("Compresses stériles", initial: 5)).OkAsync<StockItemDetailDto>()).Row;
        Assert.Equal((5d, 5_000L), (created.Quantity, created.ValueCts));
        // Names are unique regardless of case, so the same name in capitals is a NameTaken
        // conflict.
        await client.PostAsJsonAsync("/api/stock/items", Item("COMPRESSES stériles")).RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.NameTaken);

        // A threshold of 6 with 5 in stock marks the item low. The update carries an opening
        // quantity of 0, yet the quantity stays 5.
        var updated = await client.PutAsJsonAsync($"/api/stock/items/{created.Id}", Item("Compresses 10x10") with { AlertThreshold = 6 }).OkAsync<StockItemDetailDto>();
        Assert.True(updated.Row.IsLow);
        var list = await client.GetFromJsonAsync<StockListDto>("/api/stock/items?query=compresses");
        // The search ignores case and finds only the renamed item.
        Assert.Equal(("Compresses 10x10", 5d), (Assert.Single(list!.Rows).Name, list.Rows[0].Quantity));

        await client.PostAsync($"/api/stock/items/{created.Id}/active?isActive=false", null).OkAsync<StockItemDetailDto>();
        // A deactivated item drops out of the list and accepts no movement.
        Assert.Empty((await client.GetFromJsonAsync<StockListDto>("/api/stock/items?query=compresses"))!.Rows);
        await MoveAsync(client, created.Id, StockMovementType.In, 1).RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.ItemInactive);
    }

    [Fact]
    public async Task Stock_comes_in_and_goes_out_but_never_below_zero_nor_from_an_expired_lot_unconfirmed()
    {
        var client = await server.SignInAsync();
        var id = await CreateAsync(client, Item("Gobelets"));
        await MoveAsync(client, id, StockMovementType.In, 10).OkAsync<StockItemDetailDto>();
        // 10 in, then 4 out, leaves 6.
        Assert.Equal(6, (await MoveAsync(client, id, StockMovementType.Out, 4).OkAsync<StockItemDetailDto>()).Row.Quantity);
        // Taking 7 of 6 is refused, and errorArgument carries the 6 available.
        Assert.Contains("\"errorArgument\":\"6\"", await MoveAsync(client, id, StockMovementType.Out, 7).RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.InsufficientStock));

        // Its lot expired yesterday, so taking from it needs the explicit confirmation.
        var expired = await CreateAsync(client, Item("Alginate", initial: 3, expiry: server.Clock.Today.AddDays(-1)));
        await MoveAsync(client, expired, StockMovementType.Out, 1).RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.ExpiredNeedsConfirmation);
        await MoveAsync(client, expired, StockMovementType.Out, 1, confirmExpired: true).OkAsync<StockItemDetailDto>();
    }

    [Fact]
    public async Task Stock_take_is_opened_counted_and_closed_with_its_differences_booked()
    {
        var client = await server.SignInAsync();
        var id = await CreateAsync(client, Item("Bavoirs", initial: 20));
        var take = await client.PostAsJsonAsync("/api/stock/takes", new StartStockTakeRequest("Inventaire test")).OkAsync<StockTakeDto>();
        // Only one stock take may be open at a time.
        await client.PostAsJsonAsync("/api/stock/takes", new StartStockTakeRequest()).RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.StockTakeAlreadyOpen);
        Assert.Equal(take.Id, (await client.GetFromJsonAsync<StockTakeDto>("/api/stock/takes/current"))!.Id);

        var line = Assert.Single(take.Lines, l => l.StockItemId == id);
        // Counting 17 against 20 gives −3, worth −3 × 1,000 = −3,000 cents. The take's total
        // equals this line's, so uncounted lines add nothing.
        var counted = await client.PutAsJsonAsync($"/api/stock/takes/{take.Id}/counts", new SaveStockTakeCountsRequest([new(line.Id, 17)])).OkAsync<StockTakeDto>();
        Assert.Equal((-3d, -3_000L), (counted.Lines.Single(l => l.Id == line.Id).Difference, counted.DifferenceValueCts));

        // Validation books the difference as an Adjustment movement; Movements lists the newest
        // first.
        await client.PostAsync($"/api/stock/takes/{take.Id}/validation", null).OkAsync<StockTakeDto>();
        var item = await client.GetFromJsonAsync<StockItemDetailDto>($"/api/stock/items/{id}");
        Assert.Equal((17d, StockMovementType.Adjustment, -3d), (item!.Row.Quantity, item.Movements[0].Type, item.Movements[0].Quantity));
        Assert.Equal(take.Id, (await client.GetFromJsonAsync<StockTakeDto>("/api/stock/takes/last"))!.Id);
        // Once validated, the take is the last one, none is current, and its counts can no longer
        // change.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/stock/takes/current")).StatusCode);
        await client.PutAsJsonAsync($"/api/stock/takes/{take.Id}/counts", new SaveStockTakeCountsRequest([new(line.Id, 1)]))
            .RefusedAsync(HttpStatusCode.Conflict, StockErrorCodes.StockTakeClosed);

        // A new take can then open; cancelling it leaves no take open.
        var next = await client.PostAsJsonAsync("/api/stock/takes", new StartStockTakeRequest()).OkAsync<StockTakeDto>();
        Assert.Equal(StockTakeStatus.Cancelled, (await client.PostAsync($"/api/stock/takes/{next.Id}/cancellation", null).OkAsync<StockTakeDto>()).Status);
    }

    [Fact]
    public async Task Period_report_answers_revenue_expenses_and_net_for_the_period()
    {
        var client = await server.SignInAsync();
        var (from, to) = (server.Clock.Today.AddDays(-60), server.Clock.Today);
        // A 60-day window ending today, which the seeded data fills with both revenue and
        // expenses.
        var report = (await client.GetFromJsonAsync<StockPeriodReportDto>($"/api/stock/report?fromDate={from:yyyy-MM-dd}&toDate={to:yyyy-MM-dd}"))!;
        Assert.True(report.RevenueCts > 0 && report.ExpenseCts > 0);
        // Net is revenue minus expenses, and each total equals the sum of its breakdown.
        Assert.Equal((report.RevenueCts - report.ExpenseCts, report.RevenueCts, report.ExpenseCts),
            (report.NetCts, report.RevenuesByMethod.Sum(m => m.AmountCts), report.ExpensesByCategory.Sum(c => c.AmountCts)));

        // A year with no data gives zeros rather than an error.
        var empty = (await client.GetFromJsonAsync<StockPeriodReportDto>("/api/stock/report?fromDate=2001-01-01&toDate=2001-12-31"))!;
        Assert.Equal((0L, 0L), (empty.RevenueCts, empty.ExpenseCts));
        // A start after the end is InvalidPeriod.
        await client.GetAsync($"/api/stock/report?fromDate={to:yyyy-MM-dd}&toDate={from:yyyy-MM-dd}").RefusedAsync(HttpStatusCode.BadRequest, StockErrorCodes.InvalidPeriod);
    }

    [Fact]
    public async Task Expiry_sweep_reports_a_lot_nearing_expiry_until_it_is_withdrawn()
    {
        var client = await server.SignInAsync();
        // The lot expires in 45 days, outside the notice period at first.
        var id = await CreateAsync(client, Item("Ciment provisoire", initial: 2, expiry: server.Clock.Today.AddDays(45)));

        // Reconciles expiry reminders, then flags expiring lots and returns their count, each time
        // in a scope of its own.
        async Task<int> SweepAsync()
        {
            using var scope = server.Services.CreateScope();
            var stock = scope.ServiceProvider.GetRequiredService<IStockService>();
            await stock.ReconcileExpiryRemindersAsync();
            return await stock.FlagExpiringAsync();
        }

        var before = await SweepAsync();
        server.Clock.Advance(TimeSpan.FromDays(20)); // 25 days left, inside the seeded 30-day notice
        // Exactly one more lot is flagged after the advance: this one.
        Assert.Equal(before + 1, await SweepAsync());
        client = await server.SignInAsync(); // the first session idled out
        Assert.Contains((await client.GetFromJsonAsync<StockListDto>("/api/stock/items?filter=ExpiringSoon"))!.Rows, r => r.Id == id);

        // Deactivating the item takes it out of the sweep, so the count returns to where it was.
        await client.PostAsync($"/api/stock/items/{id}/active?isActive=false", null).OkAsync<StockItemDetailDto>();
        Assert.Equal(before, await SweepAsync());
    }
}
