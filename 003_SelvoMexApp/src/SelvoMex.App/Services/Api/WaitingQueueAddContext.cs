namespace SelvoMex.App.Services.Api;

/// <summary>
/// Ce que le dialogue d'ajout à la file doit savoir d'un patient, réuni par
/// <see cref="IWaitingQueueApiClient.GetAddContextAsync"/> : son identité, s'il existe encore, s'il
/// est déjà dans la file du jour et le rendez-vous du jour auquel rattacher son arrivée.
/// </summary>
public sealed record WaitingQueueAddContext(
    int PatientId,
    string PatientFullName,
    string PatientPhone,
    string PatientBarcode,
    bool IsPatientDeleted,
    bool HasActiveEntry,
    int? AppointmentId,
    DateTime? AppointmentStartAt,
    string? AppointmentPractitionerName);
