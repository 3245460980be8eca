using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Sets a tooth's state, optionally referencing a consultation by its identifier.
/// </summary>
public sealed record UpdateToothStateRequest(ToothState State, int? ConsultationId = null);
