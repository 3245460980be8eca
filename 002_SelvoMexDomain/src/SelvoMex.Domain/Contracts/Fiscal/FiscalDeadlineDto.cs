using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Une échéance fiscale projetée pour l'écran <c>/obligations</c> .
/// Statut <see cref="FiscalEventStatus"/> calculé côté backend à l'instant
/// de la requête (pas dernier CRON).
/// </summary>
public sealed record FiscalDeadlineDto(
    int Id,
    string LabelFr,
    string LabelAr,
    DateOnly DueDate,
    FiscalEventStatus Status,
    int DaysUntilDue);
