namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// One practitioner's no-show breakdown for a date range: total count
/// per state (honored / no show / cancelled).
/// </summary>
public sealed record NoShowRowDto(
    int PractitionerId,
    string PractitionerName,
    DateOnly From,
    DateOnly To,
    int HonoredCount,
    int NoShowCount,
    int CancelledCount);
