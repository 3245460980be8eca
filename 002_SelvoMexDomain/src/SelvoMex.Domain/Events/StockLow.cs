using System;

namespace SelvoMex.Domain.Events;

/// <summary>Publié quand la quantité d'un article passe sous son seuil d'alerte.</summary>
public sealed record StockLow(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int StockItemId,
    double Quantity,
    double AlertThreshold) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
