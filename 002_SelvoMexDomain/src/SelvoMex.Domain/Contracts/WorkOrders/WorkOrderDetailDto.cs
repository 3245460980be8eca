using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WorkOrders;

/// <summary>
/// Detalhe de uma OS — linha da listagem + campos descritivos + deriváveis
/// (lock de edição, transições permitidas, habilitar baixa) para o front
/// orientar os botões sem replicar regra de negócio.
/// </summary>
public sealed record WorkOrderDetailDto(
    WorkOrderRowDto Row,
    int? TreatmentSessionId,
    string? Material,
    string? Shade,
    DateOnly? ImpressionDate,
    string? Notes,
    DateOnly? SentAt,
    DateOnly? ReceivedAt,
    DateOnly? PlacedAt,
    string? CancelReason,
    int? ExpenseEntryId,
    long? SettledAmountCts,
    bool IsLaboratoryActive,
    bool AreDescriptiveFieldsLocked,
    bool CanSettle,
    bool CanDelete,
    IReadOnlyList<WorkOrderStatus> AllowedTransitions);
