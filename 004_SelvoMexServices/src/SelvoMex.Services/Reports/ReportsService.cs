/*
 * Immutable positional records carrying report rows for new patients, work orders, stock
 * movements, acts and appointment outcomes; they hold no logic and compare by value.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Reports;

public sealed record NewPatientRow(DateTime CreatedAtUtc, DateOnly? BirthDate, Gender? Gender);

public sealed record WorkOrderRow(string Number, string PatientName,
    int LaboratoryId, string LaboratoryName, string WorkType,
    WorkOrderStatus Status, DateOnly? SentAt, DateOnly PromisedDate, DateOnly? ReceivedAt, long CostCts);

/// <summary>
/// Each row pairs one item's current quantity and alert threshold with a single movement type and
/// its quantity; UnitCostCts may be null.
/// </summary>
public sealed record StockMovementTotal(int StockItemId, string Name, string Unit,
    double CurrentQuantity, double AlertThreshold, long? UnitCostCts,
    StockMovementType Type, double Quantity);

public sealed record ActTotal(string Code, string LabelFr, ActCategory Category, int Count, long BilledCts);

public sealed record AppointmentOutcome(int PractitionerId, string PractitionerName,
    DateOnly Day, AppointmentStatus Status, int Count);
