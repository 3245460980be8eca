using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// One row of the annual preview: a calendar year, the doctor's annual
/// regime, the count of months the doctor has closed (so the panel can
/// reassure the user about Janvier-Avril availability), and the two
/// annual declarations the screen renders. The two declarations are
/// always populated regardless of availability: the side panel always
/// reads <see cref="AnnualDeclarationDto.IsAvailable"/> to choose between
/// the "generate" affordance and the "available in N months" hint.
/// </summary>
public sealed record AnnualDeclarationSetDto(
    int Year,
    TaxRegime Regime,
    int ClosedMonths,
    bool IsYearComplete,
    IReadOnlyList<AnnualDeclarationDto> Declarations);
