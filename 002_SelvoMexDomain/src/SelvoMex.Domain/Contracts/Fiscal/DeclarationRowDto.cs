using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Stage 4 (S4.A4) — един ред от регистъра на деклариране.</summary>
public sealed record DeclarationRowDto(
    int Id,
    DeclarationType Type,
    string PeriodKey,
    DeclarationStatus Status,
    long TotalCts,
    DateOnly? FiledDate,
    DateOnly? PaidDate,
    bool HasPdf);
