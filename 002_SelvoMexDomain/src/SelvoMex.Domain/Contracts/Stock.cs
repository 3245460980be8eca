using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Stock;

/// <summary>
/// One row of the stock list (KAT-129's `GET /api/stock`): a stock item with the computed facts the
/// Desktop's table and its low/expiring legends read -- the stored columns, the current stock value
/// (<see cref="ValueCts"/>; <see cref="IsValued"/> says whether the item has a unit cost, and
/// <see cref="UnitCostCts"/> is absent when it has none), and the independent flags
/// <see cref="IsLow"/>, <see cref="IsOutOfStock"/>, <see cref="IsExpired"/> and
/// <see cref="IsExpiringSoon"/>. The API computes the flags; the Desktop only renders them.
/// Money crosses the wire in raw cents.
/// </summary>
public sealed record StockItemRowDto(
    int Id,
    string Name,
    StockItemCategory Category,
    string Unit,
    double Quantity,
    double AlertThreshold,
    DateOnly? ExpiryDate,
    long? UnitCostCts,
    long ValueCts,
    bool IsValued,
    bool IsLow,
    bool IsOutOfStock,
    bool IsExpired,
    bool IsExpiringSoon,
    bool IsActive);
