using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Stage 4 (S4.A4) — превю на G-50 (draft) за дадения месец.</summary>
public sealed record G50DraftDto(
    int Year,
    int Month,
    string PeriodKey,                            // "YYYY-MM"
    TaxRegime Regime,
    bool IsVatLiable,
    bool IsPeriodLocked,
    IReadOnlyList<G50LineDto> Lines,             // точки за редовете + суми в cents
    long TotalCts,
    int PayslipCount,
    bool HasNoPayslip,
    DeclarationStatus? ExistingStatus,           // ако вече има деклариране за този период
    int? ExistingDeclarationId);
