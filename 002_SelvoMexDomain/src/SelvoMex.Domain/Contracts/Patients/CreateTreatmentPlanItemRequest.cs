using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Requête de création d'un item de plan de traitement.
///
/// Note métier : <c>ToothNumber</c> est optionnel car certains
/// actes (orthodontie, consultation) ne ciblent pas une dent unique.
///
/// Note : <c>PerformedActId</c> permet de déclarer l'acte **réellement** exécuté
/// en séance, différent de l'acte prévu (cas orthodontie typique : un montage prévu peut
/// donner lieu à un ajustement à la place).
/// </summary>
public sealed record CreateTreatmentPlanItemRequest(
    int DentalActId,
    int? ToothNumber = null,
    long? PlannedFeeCts = null,
    int? TreatmentSessionId = null,
    int? PerformedActId = null);
