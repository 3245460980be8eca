using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Stock;

/// <summary>Tabela do estoque (um almoxarifado único). Valorização é <b>interna</b> (relatórios/DREs).</summary>
public sealed record StockListDto(
    IReadOnlyList<StockItemRowDto> Rows,
    int TotalCount,
    int AlertCount,          // itens em alerta (qty ≤ limite, excl. removidos)
    long ValuationCts,       // Σ qty × custo
    int UnvaluedCount);      // itens sem custo

/// <summary>Movimentação no detalhe.</summary>
public sealed record StockMovementRowDto(
    int Id,
    StockMovementType Type,
    double Quantity,
    DateTime MovedAt,
    string? Notes,
    string? UserName);

/// <summary>Detalhe do item com histórico.</summary>
public sealed record StockItemDetailDto(
    StockItemRowDto Row,
    IReadOnlyList<StockMovementRowDto> Movements);

/// <summary>
/// Shared by create and edit. Costs are in cents; a null UnitCostCts leaves the item unvalued, so
/// it counts in UnvaluedCount instead of ValuationCts.
/// </summary>
public sealed record SaveStockItemRequest(
    string Name,
    StockItemCategory Category,
    string Unit,
    double AlertThreshold,
    DateOnly? ExpiryDate,   // vencimento opcional (dd/mm/aaaa no formulário)
    long? UnitCostCts,      // custo opcional (interno)
    double InitialQuantity = 0);  // estoque inicial (só na criação)

/// <summary>
/// Only a calendar day is sent, while listed movements carry a full MovedAt timestamp.
/// </summary>
public sealed record CreateStockMovementRequest(
    StockMovementType Type,
    double Quantity,
    DateOnly MovedOn,
    string? Notes = null,
    bool ConfirmExpired = false);  // confirmar uso de item vencido
