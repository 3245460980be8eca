using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Un dent du chart odontologique avec son état résolu depuis les actes réalisés.
/// FR-038.
/// </summary>
/// <param name="FdiNumber">Numéro FDI du dent (11–48).</param>
/// <param name="State">État résolu depuis les actes. Healthy = aucun acte enregistré.</param>
/// <param name="RecordedAt">Date du dernier acte qui a déterminé cet état. Null si Healthy.</param>
/// <param name="LastActLabel">Libellé FR du dernier acte déterminant l'état. Null si Healthy.</param>
public sealed record ToothStateDto(
    int FdiNumber,
    ToothState State,
    DateTime? RecordedAt,
    string? LastActLabel);

/// <summary>
/// Un plan de traitement actif ou clôturé pour le patient.
/// Utilisé pour afficher le sélecteur dans ChartTreatModal (FR-040).
/// </summary>
/// <param name="Id">Identifiant du plan.</param>
/// <param name="PatientId">Patient ciblé.</param>
/// <param name="Label">Libellé libre du plan.</param>
/// <param name="Status">Statut courant du plan.</param>
/// <param name="TotalPlannedCts">Montant total en centimes.</param>
/// <param name="ItemCount">Nombre total d'actes dans le plan.</param>
/// <param name="DoneItemCount">Nombre d'actes marqués effectués (IsDone = true).</param>
/// <param name="IsCompletionSuggested">True si tous les actes sont effectués mais le plan est encore actif.</param>
/// <param name="ConsentAtUtc">Date de consentement UTC. Null si aucun consentement formel.</param>
/// <param name="ConsentByUserName">Nom de l'opérateur ayant recueilli le consentement.</param>
/// <param name="Items">Lignes du plan avec état IsDone et TreatmentSessionId.</param>
public sealed record TreatmentPlanDto(
    int Id,
    int PatientId,
    string Label,
    TreatmentPlanStatus Status,
    long TotalPlannedCts,
    int ItemCount,
    int DoneItemCount,
    bool IsCompletionSuggested,
    DateTime? ConsentAtUtc,
    string? ConsentByUserName,
    IReadOnlyList<TreatmentPlanItemDto> Items,
    /// <summary>
    /// Sessions TreatmentSession du patient. FR-044.
    /// Chaque session regroupe les lignes du plan faites au même RDV (ChartPerformedActService).
    /// </summary>
    IReadOnlyList<TreatmentSessionDto> Sessions);

/// <summary>
/// Ligne d'un plan de traitement — snapshot d'un acte prévu avec état planifié/réalisé.
/// </summary>
/// <param name="Id">Identifiant de la ligne plan.</param>
/// <param name="TreatmentPlanId">Plan parent.</param>
/// <param name="DentalActId">Acte référencé dans le catalogue.</param>
/// <param name="DentalActCode">Code de l'acte (snapshot).</param>
/// <param name="DentalActLabelFr">Libellé FR de l'acte (snapshot).</param>
/// <param name="DentalActLabelAr">Libellé AR de l'acte (snapshot).</param>
/// <param name="ToothNumber">Numéro FDI ciblé. Null pour actes non dentaires.</param>
/// <param name="PlannedFeeCts">Tarif prévu en centimes.</param>
/// <param name="TreatmentSessionId">Lié au passage en salle. Null si non encore réalisé.</param>
/// <param name="PerformedActId">Acte réalisé à poser. Null si non encore réalisé.</param>
/// <param name="IsDone">
/// True si PerformedActId est renseigné — l'acte a été effectué en salle.
/// Permet au cockpit de griser les lignes déjà passées.
/// </param>
public sealed record TreatmentPlanItemDto(
    int Id,
    int TreatmentPlanId,
    int DentalActId,
    string DentalActCode,
    string DentalActLabelFr,
    string DentalActLabelAr,
    int? ToothNumber,
    long PlannedFeeCts,
    int? TreatmentSessionId,
    int? PerformedActId,
    bool IsDone);
