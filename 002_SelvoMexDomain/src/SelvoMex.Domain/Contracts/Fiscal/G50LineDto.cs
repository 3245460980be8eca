namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// One bucket of a regulatory annual declaration (G50 for BNC-AE or 2035
/// for SARL-soumise-IS). Mirrors <c>AnnualLine</c> in the
/// Application layer with the same <paramref name="DisplayOrder"/> flag
/// the doctor's edit panel consumes to sort the rows.
/// </summary>
public sealed record G50LineDto(
    string RubricCode,
    string LabelFr,
    long BaseCts,
    double? RatePercent,
    long AmountCts,
    int DisplayOrder,
    bool IsEditable);
