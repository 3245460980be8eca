namespace SelvoMex.Domain.Contracts.Payments;

/// <summary>
/// Body for creating a payment schedule.
/// </summary>
public sealed record CreateScheduleRequest(
    int PatientId,
    IReadOnlyList<InstallmentDraftDto> Installments,
    string? Notes = null);
