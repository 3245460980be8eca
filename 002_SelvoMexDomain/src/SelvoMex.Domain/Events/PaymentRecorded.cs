using System;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Diffusé quand un encaissement est enregistré pour un patient : le montant encaissé et le nouvel
/// encours du patient, en dinars.
/// </summary>
public sealed record PaymentRecorded(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int PatientId,
    int PaymentId,
    decimal Amount,
    decimal NewOutstandingBalance) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
