namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Requête de création d'une séance de traitement.
///
/// Note métier : <c>AppointmentId</c> rend optionnel le rattachement d'une séance à un
/// RDV — certaines séances (ortho, contrôle hors RDV planifié) ne correspondent à aucun
/// RDV pré-défini.
/// </summary>
public sealed record CreateTreatmentSessionRequest(
    int? SequenceNumber = null,
    string? Label = null,
    int? AppointmentId = null);
