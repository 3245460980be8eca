using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Patients;

/// <summary>Rând din planul de tratament (act planificat).</summary>
public sealed record TreatmentPlanItemRow(
    int Id,
    int DentalActId,
    string ActText,
    int? ToothNumber,
    string ToothText,
    decimal PlannedFeeDa,
    string PlannedFeeText,
    int? TreatmentSessionId,
    string SessionText,
    bool IsDone);

/// <summary>Rezumat plan tratament pentru UI (status + finalizare sugerată).</summary>
public sealed record TreatmentPlanSummary(
    int Id,
    string Label,
    TreatmentPlanStatus Status,
    string StatusText,
    string TotalText,
    string ProgressText,
    bool IsCompletionSuggested);
