using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// One annual declaration preview (G50 or 2035) returned by
/// <c>IFiscalAnnualService</c>. Carries the bilingual title, the calculated
/// lines, the availability flag, and the existing-row pointer when a
/// declaration has already been persisted for the period.
///
/// <para>
/// <paramref name="PeriodKey"/> is the literal <c>YYYY</c> value carried
/// through from the request - same string used as the
/// <c>declarations.period_key</c> index value. UI surfaces switch on
/// <paramref name="Type"/> + <paramref name="IsAvailable"/> to render the
/// right card; persisted lines are walked off
/// <paramref name="ExistingDeclarationId"/> when the doctor flips the card
/// into its review panel.
/// </para>
/// </summary>
public sealed record AnnualDeclarationDto(
    DeclarationType Type,
    string PeriodKey,
    string LabelFr,
    IReadOnlyList<G50LineDto> Lines,
    long TotalCts,
    bool IsAvailable,
    AnnualBlocker? Blocker,
    DeclarationStatus? ExistingStatus,
    int? ExistingDeclarationId);
