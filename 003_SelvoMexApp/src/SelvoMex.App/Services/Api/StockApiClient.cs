/*
 * Wraps the stock endpoints of the server API: the item list with its filters, item detail,
 * creation, update and activation, stock movements, stock takes (inventories) through their start,
 * count, validation and cancellation steps, and a period report. Every method builds a relative
 * route and hands it, with any body, to the shared ApiClient, returning its task directly. Item
 * and stock-take routes come from two id helpers. Those helpers, plus sub-paths such as
 * "/movements" or "/validation", give each action its own endpoint. The list call adds only the
 * filters that differ from their defaults.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints <c>/api/stock</c> (ADR-0026) : articles, mouvements, inventaire.
/// </summary>
public sealed class StockApiClient : IStockApiClient
{
    /// <summary>
    /// Base for the list, for creation and, through ItemRoute, for every per-item route.
    /// </summary>
    private const string ItemsRoute = "/api/stock/items";
    /// <summary>
    /// Base for starting a stock take and for the "/current" and "/last" lookups, both of which
    /// return nullable results.
    /// </summary>
    private const string TakesRoute = "/api/stock/takes";
    /// <summary>
    /// The period report passes this route through string.Create with the invariant culture, so
    /// both dates render as yyyy-MM-dd whatever the machine's culture.
    /// </summary>
    private const string ReportRoute = "/api/stock/report";

    /// <summary>
    /// Every request goes through this one instance.
    /// </summary>
    private readonly ApiClient _api;

    /// <summary>Crée le client.</summary>
    public StockApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public Task<StockListDto> GetListAsync(
        string? query = null,
        StockItemCategory? category = null,
        StockAlertFilter filter = StockAlertFilter.All,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        // The query string holds only the parameters that carry information, so a call with all
        // defaults hits the bare route.
        var route = new StringBuilder(ItemsRoute);
        // The local Append captures this variable and switches it to '&' after the first parameter
        // written.
        var separator = '?';

        // A blank query is dropped; otherwise it is trimmed before escaping.
        Append("query", string.IsNullOrWhiteSpace(query) ? null : query.Trim());
        // The category is sent as its numeric value, not its name.
        Append("category", category is { } value ? ((int)value).ToString(CultureInfo.InvariantCulture) : null);
        // StockAlertFilter.All is the default and is left out of the route; any other filter is
        // sent as its number.
        Append("filter", filter == StockAlertFilter.All
            ? null
            : ((int)filter).ToString(CultureInfo.InvariantCulture));
        // Only true is sent; false is omitted.
        Append("includeInactive", includeInactive ? "true" : null);

        // For example, query " gloves ", category 3, the default filter and includeInactive true
        // give "/api/stock/items?query=gloves&category=3&includeInactive=true".
        return _api.GetAsync<StockListDto>(route.ToString(), cancellationToken);

        // Shared by all four parameters; it skips null values and percent-escapes the others.
        void Append(string name, string? value)
        {
            if (value is null)
            {
                return;
            }

            // Escaping matters only for the free-text query, since the other values are digits or
            // "true".
            route.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
            separator = '&';
        }
    }

    /// <inheritdoc />
    public Task<StockItemDetailDto> GetItemAsync(int stockItemId, CancellationToken cancellationToken = default) =>
        _api.GetAsync<StockItemDetailDto>(ItemRoute(stockItemId), cancellationToken);

    /// <inheritdoc />
    public Task<StockItemDetailDto> CreateItemAsync(
        SaveStockItemRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveStockItemRequest, StockItemDetailDto>(ItemsRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<StockItemDetailDto> UpdateItemAsync(
        int stockItemId,
        SaveStockItemRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveStockItemRequest, StockItemDetailDto>(ItemRoute(stockItemId), request, cancellationToken);

    /// <inheritdoc />
    public Task<StockItemDetailDto> SetItemActiveAsync(
        int stockItemId,
        bool isActive,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<StockItemDetailDto>(
            ItemRoute(stockItemId) + "/active?isActive=" + Format(isActive),
            cancellationToken);

    /// <inheritdoc />
    public Task<StockItemDetailDto> CreateMovementAsync(
        int stockItemId,
        CreateStockMovementRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<CreateStockMovementRequest, StockItemDetailDto>(
            ItemRoute(stockItemId) + "/movements",
            request,
            cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto?> GetCurrentStockTakeAsync(CancellationToken cancellationToken = default) =>
        _api.GetOrNullAsync<StockTakeDto>(TakesRoute + "/current", cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto?> GetLastValidatedStockTakeAsync(CancellationToken cancellationToken = default) =>
        _api.GetOrNullAsync<StockTakeDto>(TakesRoute + "/last", cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto> GetStockTakeAsync(int stockTakeId, CancellationToken cancellationToken = default) =>
        _api.GetAsync<StockTakeDto>(TakeRoute(stockTakeId), cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto> StartStockTakeAsync(
        StartStockTakeRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<StartStockTakeRequest, StockTakeDto>(TakesRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto> SaveCountsAsync(
        int stockTakeId,
        SaveStockTakeCountsRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveStockTakeCountsRequest, StockTakeDto>(
            TakeRoute(stockTakeId) + "/counts",
            request,
            cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto> ValidateStockTakeAsync(
        int stockTakeId,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<StockTakeDto>(TakeRoute(stockTakeId) + "/validation", cancellationToken);

    /// <inheritdoc />
    public Task<StockTakeDto> CancelStockTakeAsync(
        int stockTakeId,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<StockTakeDto>(TakeRoute(stockTakeId) + "/cancellation", cancellationToken);

    /// <inheritdoc />
    public Task<StockPeriodReportDto> GetPeriodReportAsync(
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken = default) =>
        _api.GetAsync<StockPeriodReportDto>(
            string.Create(
                CultureInfo.InvariantCulture,
                $"{ReportRoute}?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}"),
            cancellationToken);

    /// <summary>
    /// ItemRoute(7) gives "/api/stock/items/7", the route for detail and update, and the prefix for
    /// "/active" and "/movements".
    /// </summary>
    private static string ItemRoute(int stockItemId) =>
        ItemsRoute + '/' + stockItemId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Per-take route, also the prefix for "/counts", "/validation" and "/cancellation"; the
    /// invariant culture keeps the id as plain digits.
    /// </summary>
    private static string TakeRoute(int stockTakeId) =>
        TakesRoute + '/' + stockTakeId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes lowercase "true" or "false", whereas bool.ToString would give "True" or "False".
    /// </summary>
    private static string Format(bool value) => value ? "true" : "false";
}
