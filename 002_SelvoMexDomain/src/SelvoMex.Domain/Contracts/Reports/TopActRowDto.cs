using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// One row of the "top acts" report — an act code with its category,
/// its rank, how many times it was counted, and how much it was billed.
/// </summary>
public sealed record TopActRowDto(
    int Rank,
    string ActCode,
    string ActLabel,
    ActCategory Category,
    int Count,
    long BilledCts);
