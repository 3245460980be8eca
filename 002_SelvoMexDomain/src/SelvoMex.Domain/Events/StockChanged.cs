using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Publié quand un mouvement modifie la quantité d'un article de stock.</summary>
public sealed record StockChanged(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int StockItemId,
    double Quantity,
    StockMovementType MovementType) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
