namespace SelvoMex.Domain.Contracts.WorkOrders;

/// <summary>Listagem do laboratório — linhas + total + contagem de vencidos.</summary>
public sealed record WorkOrderListDto(
    IReadOnlyList<WorkOrderRowDto> Rows,
    int TotalCount,
    int OverdueCount);
