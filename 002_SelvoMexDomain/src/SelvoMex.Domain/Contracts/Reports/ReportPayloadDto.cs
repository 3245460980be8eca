using SelvoMex.Domain.Reports;

namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Payload tipizzato di un report: codice, periodo e un sotto-report
/// opzionale per ciascun tipo (null quando non pertinente).
/// </summary>
public sealed record ReportPayloadDto
(
    ReportCode Code,
    DateOnly From,
    DateOnly To,
    ExpenseReportDto? Expenses    = null,
    CollectedReportDto? Collected = null,
    BilledReportDto? Billed       = null,
    ProfitReportDto? Profit       = null,
    ReceivablesReportDto? Receivables = null,
    NewPatientsReportDto? NewPatients = null,
    ActMixReportDto? ActMix       = null,
    NoShowReportDto? NoShow       = null,
    TopActsReportDto? TopActs     = null,
    LabActivityReportDto? LabActivity = null,
    StockUsageReportDto? StockUsage   = null
);
