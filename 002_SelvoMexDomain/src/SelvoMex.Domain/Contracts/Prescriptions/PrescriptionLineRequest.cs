namespace SelvoMex.Domain.Contracts.Prescriptions;

/// <summary>Input record for a single prescription line.</summary>
/// <param name="MedicationId">Catalog medication, or null for a free-text line.</param>
public sealed record PrescriptionLineRequest(
    int? MedicationId = null,
    string? FreeText = null,
    string? Dosage = null,
    int? DurationDays = null);
