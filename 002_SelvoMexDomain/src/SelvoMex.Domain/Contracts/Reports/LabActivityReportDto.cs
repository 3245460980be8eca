using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Una commessa di laboratorio: numero + paziente + laboratorio + tipo di
/// lavoro + stato + date + costo. Date SENZA orario (DateOnly).
/// SentAt, ReceivedAt e DelayDays possono essere null.
/// </summary>
public sealed record LabActivityRowDto
(
    string Number,
    string PatientName,
    int LaboratoryId,
    string LaboratoryName,
    string WorkType,
    WorkOrderStatus Status,
    DateOnly? SentAt,
    DateOnly PromisedDate,
    DateOnly? ReceivedAt,
    int? DelayDays,
    int DaysOverdue,
    long CostCts
);

/// <summary>
/// Righe delle commesse + breakdown per stato e per laboratorio + costo totale.
/// </summary>
public sealed record LabActivityReportDto
(
    IReadOnlyList<LabActivityRowDto> Rows,
    IReadOnlyList<ReportBreakdownDto> ByStatus,
    IReadOnlyList<ReportBreakdownDto> ByLaboratory,
    long TotalCostCts
);
