using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.App.Services.Api;

/// <summary>Client des endpoints `/medications`, `/prescriptions` et `/prescription-templates`.</summary>
public interface IPrescriptionsApiClient
{
    // ===== Médicaments + calculateur =====

    /// <summary>Recherche rapide pour l'autocomplete (1..50 résultats, tri préfixe d'abord).</summary>
    Task<IReadOnlyList<MedicationDto>> SearchMedicationsAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>Liste paginée du catalogue pour la gestion.</summary>
    Task<PagedResult<MedicationDto>> GetMedicationCatalogAsync(string? query, bool includeInactive, int page, int pageSize, CancellationToken cancellationToken = default);

    /// <summary>Crée un médicament custom (réservé Admin).</summary>
    Task<MedicationDto> CreateMedicationAsync(CreateMedicationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive un médicament (réservé Admin).</summary>
    Task DeactivateMedicationAsync(int medicationId, CancellationToken cancellationToken = default);

    /// <summary>Charge les paliers du barème d'un médicament (DoseUnknownPanel).</summary>
    Task<IReadOnlyList<DoseCalculatorRuleDto>> GetDoseRulesForMedicationAsync(int medicationId, CancellationToken cancellationToken = default);

    /// <summary>Évalue les alertes croisées de la notice Medical.md §11.2.</summary>
    Task<PrescriptionAlertsDto> CheckAlertsAsync(CheckPrescriptionAlertsRequest request, CancellationToken cancellationToken = default);

    // ===== Ordonnances =====

    /// <summary>Recherche paginée des ordonnances (filtre patient optionnel).</summary>
    Task<PagedResult<PrescriptionListItemDto>> SearchPrescriptionsAsync(int? patientId, string? query, int page, int pageSize, CancellationToken cancellationToken = default);

    /// <summary>Charge une ordonnance complète.</summary>
    Task<PrescriptionDto> GetPrescriptionAsync(int prescriptionId, CancellationToken cancellationToken = default);

    /// <summary>Crée une ordonnance.</summary>
    Task<PrescriptionSaveResultDto> CreatePrescriptionAsync(CreatePrescriptionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour une ordonnance non clôturée.</summary>
    Task<PrescriptionSaveResultDto> UpdatePrescriptionAsync(int prescriptionId, UpdatePrescriptionRequest request, CancellationToken cancellationToken = default);

    // ===== Modèles =====

    /// <summary>Liste des modèles actifs.</summary>
    Task<IReadOnlyList<PrescriptionTemplateListItemDto>> GetTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Charge un modèle complet.</summary>
    Task<PrescriptionTemplateDto> GetTemplateAsync(int templateId, CancellationToken cancellationToken = default);

    /// <summary>Crée un modèle.</summary>
    Task<PrescriptionTemplateDto> CreateTemplateAsync(SavePrescriptionTemplateRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un modèle.</summary>
    Task<PrescriptionTemplateDto> UpdateTemplateAsync(int templateId, SavePrescriptionTemplateRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive un modèle.</summary>
    Task DeactivateTemplateAsync(int templateId, CancellationToken cancellationToken = default);

    /// <summary>Applique un modèle contre le barème courant.</summary>
    Task<PrescriptionTemplateApplicationDto> ApplyTemplateAsync(int templateId, ApplyPrescriptionTemplateRequest request, CancellationToken cancellationToken = default);
}
