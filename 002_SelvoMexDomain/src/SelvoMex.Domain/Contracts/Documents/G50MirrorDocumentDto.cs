namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// One G50 amount line.
/// </summary>
public sealed record G50MirrorLineDto(
    string RubricCode,
    string Label,
    long BaseCts,
    double? RatePercent,
    long AmountCts);

/// <summary>
/// The read model behind a G50 mirror: its period, amount lines, total, status, filing and payment dates, issue date and an optional form title.
/// </summary>
public sealed record G50MirrorDocumentDto(
    string PeriodKey,
    IReadOnlyList<G50MirrorLineDto> Lines,
    long TotalCts,
    string Status,
    DateOnly? FiledOn,
    DateOnly? PaidOn,
    DateOnly IssuedOn,
    string? FormTitle = null);
