namespace SelvoMex.Domain.Contracts.WorkOrders;

/// <summary>Laboratório para a listagem da gestão.</summary>
public sealed record LaboratoryDto(
    int Id,
    string Name,
    string? Phone,
    string? Address,
    string? Notes,
    bool IsActive,
    int OpenWorkOrderCount);
