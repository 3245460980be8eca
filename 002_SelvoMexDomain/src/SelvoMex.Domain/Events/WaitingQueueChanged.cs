using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Diffusé quand la file d'attente d'un jour change (ajout, appel, statut, urgence, ordre) : porte
/// l'état complet de la file, pour que les postes se mettent à jour sans relire l'API.
/// </summary>
public sealed record WaitingQueueChanged(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    DateOnly EntryDate,
    IReadOnlyList<WaitingQueueSnapshotItem> Entries) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
