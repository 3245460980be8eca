using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>
/// A LAN-propagated appointment change.
/// </summary>
public sealed record AppointmentChanged(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int AppointmentId,
    int PatientId,
    int PractitionerId,
    AppointmentChangeType ChangeType,
    AppointmentStatus NewStatus,
    DateOnly Date = default) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
