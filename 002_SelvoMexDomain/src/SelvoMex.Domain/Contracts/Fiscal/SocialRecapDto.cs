/*
 * Immutable record bundling recap lines with long figures, a missing-social-number count, and an
 * optional existing declaration status and id.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record SocialRecapDto(
    string PeriodKey,
    IReadOnlyList<SocialRecapLineDto> Lines,
    long GrossCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgWithheldCts,
    long TotalDueCts,
    int MissingSocialNumberCount,
    DeclarationStatus? ExistingStatus,
    int? ExistingDeclarationId);
