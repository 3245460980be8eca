using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WorkOrders;

/// <summary>
/// Ligne de la liste des bons de laboratoire : identité du bon, patient, laboratoire,
/// travail, dents FDI, état, date promise, coût, règlement et retard.
/// </summary>
public sealed record WorkOrderRowDto(
    int Id,
    string Number,
    int PatientId,
    string PatientName,
    int LaboratoryId,
    string LaboratoryName,
    string WorkType,
    string? TeethFdi,
    WorkOrderStatus Status,
    DateOnly PromisedDate,
    long CostCts,
    bool IsSettled,
    bool IsOverdue,
    int DaysOverdue);
