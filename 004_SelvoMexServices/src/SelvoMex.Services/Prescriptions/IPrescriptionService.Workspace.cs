using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Prescription workspace operations: medication search, recent prescriptions and templates.
/// </summary>
public interface IPrescriptionService
{
    /// <summary>
    /// Matches come back as one read-only list, unlike ListRecentAsync, which pages its results.
    /// </summary>
    Task<IReadOnlyList<MedicationDto>> SearchMedicationsAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>Recent prescriptions for the doctor's workspace, optionally scoped to one patient.</summary>
    Task<PagedResult<PrescriptionListItemDto>> ListRecentAsync(
        int page,
        int pageSize,
        int? patientId,
        string? query,
        CancellationToken cancellationToken = default);

    /// <summary>Get a prescription template by ID with all its lines. Returns null if the template doesn't exist or is inactive.</summary>
    Task<PrescriptionTemplateDto?> GetTemplateAsync(int templateId, CancellationToken cancellationToken = default);
}
