/*
 * Declares the stock contract: listing and reading items, creating, updating and activating them,
 * recording movements, running stock takes, reporting on a date period, and two maintenance calls.
 * Stock takes are started, given counts, validated or cancelled by id, and each of these returns a
 * StockTakeDto inside the result. The current and last-validated lookups find a take without an
 * id. Item and stock-take changes take a StockActionContext and answer with a StockOperationResult
 * whose codes are listed in StockErrorCodes.
 */
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Stock;

public interface IStockService
{
    /// <summary>
    /// Every filter is optional. The defaults are no text query, no category, StockAlertFilter.All,
    /// and includeInactive set to false.
    /// </summary>
    Task<StockListDto> GetListAsync(
        string? query = null,
        StockItemCategory? category = null,
        StockAlertFilter filter = StockAlertFilter.All,
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockItemDetailDto>> GetItemAsync(
        int stockItemId,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockItemDetailDto>> CreateItemAsync(
        SaveStockItemRequest request,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockItemDetailDto>> UpdateItemAsync(
        int stockItemId,
        SaveStockItemRequest request,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockItemDetailDto>> SetItemActiveAsync(
        int stockItemId,
        bool isActive,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockItemDetailDto>> CreateMovementAsync(
        int stockItemId,
        CreateStockMovementRequest request,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> GetCurrentStockTakeAsync(
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> GetLastValidatedStockTakeAsync(
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> GetStockTakeAsync(
        int stockTakeId,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> StartStockTakeAsync(
        StartStockTakeRequest request,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> SaveCountsAsync(
        int stockTakeId,
        SaveStockTakeCountsRequest request,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> ValidateStockTakeAsync(
        int stockTakeId,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    Task<StockOperationResult<StockTakeDto>> CancelStockTakeAsync(
        int stockTakeId,
        StockActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a result wrapper, unlike GetListAsync, so a rejected range can come back as a
    /// status; StockErrorCodes has an InvalidPeriod code for reporting that.
    /// </summary>
    Task<StockOperationResult<StockPeriodReportDto>> GetPeriodReportAsync(
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both maintenance calls take no context and return a plain count rather than a result
    /// wrapper.
    /// </summary>
    Task<int> FlagExpiringAsync(CancellationToken cancellationToken = default);

    Task<int> ReconcileExpiryRemindersAsync(CancellationToken cancellationToken = default);
}

public enum StockOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
    ValidationError = Invalid,
}

public static class StockErrorCodes
{
    public const string NameTaken = "ERR-M10-01";
    public const string NameAndUnitRequired = "ERR-M10-02";
    public const string QuantityNotPositive = "ERR-M10-03";
    public const string InsufficientStock = "ERR-M10-04";
    /// <summary>
    /// Its prefix differs from every other code here, so any check that recognises these errors by
    /// prefix will not match it.
    /// </summary>
    public const string ExpiredNeedsConfirmation = "AVT-M10-05";
    public const string StockTakeAlreadyOpen = "ERR-M10-06";
    public const string CountedQuantityNegative = "ERR-M10-07";
    public const string InvalidPeriod = "ERR-M10-08";
    public const string StockTakeClosed = "ERR-M10-09";
    public const string ItemInactive = "ERR-M10-10";
}
