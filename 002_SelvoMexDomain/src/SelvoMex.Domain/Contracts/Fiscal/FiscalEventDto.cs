/*
 * Immutable record of a dated fiscal event; DaysUntilDue and IsLinkedToDeclaration are supplied by
 * whoever builds it, not derived from DueDate here.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record FiscalEventDto(
    int Id,
    string RuleCode,
    string TitleFr,
    string TitleAr,
    DateOnly DueDate,
    FiscalEventStatus Status,
    int LeadDays,
    int DaysUntilDue,
    bool IsLinkedToDeclaration);
