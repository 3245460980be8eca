using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Input de creación de una consulta con sus actos (optionally encolada).
/// </summary>
public sealed record CreateConsultationRequest(
    DateOnly Date,
    int PractitionerId,
    string? Reason = null,
    int? CausalToothNumber = null,
    string? Observation = null,
    IReadOnlyList<CreatePerformedActRequest>? Acts = null,
    int? WaitingQueueEntryId = null);
