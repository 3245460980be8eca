namespace SelvoMex.Domain.Contracts.Settings;

/// <summary>
/// Numbering-register state: the sequence code, its year, the next
/// number to hand out and whether numbering is continuous.
/// </summary>
public sealed record SequenceDto(
    string Code,
    int Year,
    int NextNumber,
    bool IsContinuous);
