using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client de l'API patients : recherche paginée, fiche complète, création, modification,
/// suppression. Les appels lèvent <see cref="Exceptions.ApiException"/> (dont `feature_not_activated`
/// si le module n'est pas souscrit).
/// </summary>
public interface IPatientsApiClient
{
    /// <summary>Recherche paginée des patients.</summary>
    Task<PagedResult<PatientListItemDto>> SearchAsync(string query, int page, int pageSize,
        CancellationToken cancellationToken = default);

    /// <summary>Détail du patient.</summary>
    Task<PatientDetailDto> GetSummaryAsync(int patientId, CancellationToken cancellationToken = default);

    /// <summary>Crée un patient.</summary>
    Task<PatientDetailDto> CreateAsync(CreatePatientRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie un patient.</summary>
    Task<PatientDetailDto> UpdateAsync(int patientId, UpdatePatientRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Supprime un patient.</summary>
    Task DeleteAsync(int patientId, CancellationToken cancellationToken = default);

    /// <summary>Les consultations du patient.</summary>
    Task<IReadOnlyList<ConsultationDto>> GetConsultationsAsync(int patientId,
        CancellationToken cancellationToken = default);

    /// <summary>Crée une consultation.</summary>
    Task<ConsultationDto> CreateConsultationAsync(int patientId, CreateConsultationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Modifie une consultation.</summary>
    Task<ConsultationDto> UpdateConsultationAsync(int consultationId, CreateConsultationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Les antécédents médicaux du patient.</summary>
    Task<IReadOnlyList<MedicalHistoryDto>> GetMedicalHistoriesAsync(int patientId,
        CancellationToken cancellationToken = default);

    /// <summary>Ajoute une entrée d'antécédents médicaux.</summary>
    Task<MedicalHistoryDto> CreateMedicalHistoryAsync(int patientId, CreateMedicalHistoryRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Supprime une entrée d'antécédents médicaux.</summary>
    Task DeleteMedicalHistoryAsync(int medicalHistoryId, CancellationToken cancellationToken = default);

    /// <summary>L'odontogramme du patient.</summary>
    Task<OdontogramDto> GetOdontogramAsync(int patientId, CancellationToken cancellationToken = default);

    /// <summary>L'historique d'une dent (numérotation FDI) du patient.</summary>
    Task<IReadOnlyList<ToothRecordDto>> GetToothHistoryAsync(int patientId, int fdiNumber,
        CancellationToken cancellationToken = default);

    /// <summary>Modifie l'état d'une dent (numérotation FDI) du patient.</summary>
    Task<ToothStateDto> UpdateToothStateAsync(int patientId, int fdiNumber, UpdateToothStateRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Les plans de traitement du patient.</summary>
    Task<IReadOnlyList<TreatmentPlanDto>> GetTreatmentPlansAsync(int patientId,
        CancellationToken cancellationToken = default);

    /// <summary>Crée un plan de traitement.</summary>
    Task<TreatmentPlanDto> CreateTreatmentPlanAsync(int patientId, CreateTreatmentPlanRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Modifie un plan de traitement.</summary>
    Task<TreatmentPlanDto> UpdateTreatmentPlanAsync(int treatmentPlanId, UpdateTreatmentPlanRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Supprime un plan de traitement.</summary>
    Task DeleteTreatmentPlanAsync(int treatmentPlanId, CancellationToken cancellationToken = default);

    /// <summary>Accepte un plan de traitement.</summary>
    Task<TreatmentPlanDto> AcceptTreatmentPlanAsync(int treatmentPlanId, AcceptTreatmentPlanRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Abandonne un plan de traitement.</summary>
    Task<TreatmentPlanDto> AbandonTreatmentPlanAsync(int treatmentPlanId, CancellationToken cancellationToken = default);

    /// <summary>Ajoute un acte au plan de traitement.</summary>
    Task<TreatmentPlanDto> AddTreatmentPlanItemAsync(int treatmentPlanId, CreateTreatmentPlanItemRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Modifie l'acte d'un plan de traitement.</summary>
    Task<TreatmentPlanDto> UpdateTreatmentPlanItemAsync(int treatmentPlanId, int itemId,
        CreateTreatmentPlanItemRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime un acte de plan de traitement.</summary>
    Task DeleteTreatmentPlanItemAsync(int treatmentPlanId, int itemId, CancellationToken cancellationToken = default);

    /// <summary>Ajoute une séance au plan de traitement.</summary>
    Task<TreatmentPlanDto> AddTreatmentSessionAsync(int treatmentPlanId, CreateTreatmentSessionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Modifie une séance du plan de traitement.</summary>
    Task<TreatmentPlanDto> UpdateTreatmentSessionAsync(int treatmentPlanId, int sessionId,
        CreateTreatmentSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime une séance du plan de traitement.</summary>
    Task DeleteTreatmentSessionAsync(int treatmentPlanId, int sessionId, CancellationToken cancellationToken = default);

    /// <summary>Demande l'ouverture de la fiche du patient sur le poste Doctor.</summary>
    Task OpenOnDoctorAsync(int patientId, CancellationToken cancellationToken = default);

    /// <summary>Recherche dans le catalogue des actes dentaires.</summary>
    Task<IReadOnlyList<DentalActDto>> SearchDentalActsAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>Les praticiens du tenant.</summary>
    Task<IReadOnlyList<PractitionerDto>> GetPractitionersAsync(CancellationToken cancellationToken = default);

    /// <summary>Le référentiel des wilayas.</summary>
    Task<IReadOnlyList<WilayaDto>> GetWilayasAsync(CancellationToken cancellationToken = default);
}
