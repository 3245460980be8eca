using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Public facade for M04 — prescriptions, templates, dose calculator and
/// allergy / interaction alerts. One instance per request scope.
/// </summary>
public interface IPrescriptionService
{
	// --- Medication search ---

	/// <summary>Medications matching the query.</summary>
	Task<IReadOnlyList<MedicationDto>> SearchMedicationsAsync(
		string? query,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Paged catalogue for the settings page (super admin), searchable over
	/// dosage form, dosage and actif substance; <paramref name="includeInactive"/>
	/// selects whether inactive entries are returned too.
	/// </summary>
	Task<PagedResult<MedicationDto>> GetMedicationCatalogAsync(
		string? query,
		bool includeInactive,
		int page,
		int pageSize,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Create a medication in the reference catalogue. Super admin only;
	/// <c>ERR-M04-04</c> on duplicate (form, dosage),
	/// <c>ERR-M04-01</c> on empty form or dosage.
	/// </summary>
	Task<PrescriptionOperationResult<MedicationDto>> CreateMedicationAsync(
		CreateMedicationRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Deactivate a medication (<c>medications.actif = false</c>), removing it
	/// from selection lists. Super admin only; prescription lines keep their
	/// snapshot. <see cref="PrescriptionOperationStatus.NotFound"/> if the id
	/// does not exist.
	/// </summary>
	Task<PrescriptionOperationResult> DeactivateMedicationAsync(
		int medicationId,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	// --- Dose calculator ---

	/// <summary>The enabled tariff rules for one medication (the selectable doses).</summary>
	Task<IReadOnlyList<DoseCalculatorRuleDto>> GetDoseRulesForMedicationAsync(
		int medicationId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The full dose tariff (parameters management, admin only); pass
	/// <paramref name="includeInactive"/> to also list disabled rules
	/// and sort by medication and lot.
	/// </summary>
	Task<IReadOnlyList<DoseCalculatorRuleDto>> GetDoseRulesAsync(
		bool includeInactive,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Update one dose rule (<c>medication_tariffs</c>) and write an
	/// <c>UPDATE</c> audit entry on the rule. Admin only — super admins
	/// are rejected. Medication and lot are immutable.
	/// </summary>
	Task<PrescriptionOperationResult<DoseCalculatorRuleDto>> UpdateDoseRuleAsync(
		int doseCalculatorRuleId,
		UpdateDoseCalculatorRuleRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Compute a dose for a patient weight against a stored rule. Multiple
	/// interpretations are reported verbatim in
	/// <see cref="DoseCalculationDto.AlternativeSummaries"/>; the picked one
	/// must be listed there (PRD RG-08-05) or the call returns
	/// <see cref="PrescriptionErrorCodes.SelectedDoseOutOfRange"/>.
	/// </summary>
	Task<PrescriptionOperationResult<DoseCalculationDto>> ComputeDoseAsync(
		ComputeDoseRequest request,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Allergy and interaction alerts for a patient + a set of (candidate)
	/// medications (RG-08-10). Only current non-deleted
	/// <c>medical_histories</c> rows (type allergy) provide the allergy map;
	/// pairwise interactions are ordered critical first.
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionAlertsDto>> CheckAlertsAsync(
		CheckPrescriptionAlertsRequest request,
		CancellationToken cancellationToken = default);

	// --- Prescriptions ---

	/// <summary>
	/// Cross-patient prescription search for the global prescriptions screen
	/// (spot search: patient name or file code). Newest first; an empty query
	/// or no match yields an empty page.
	/// </summary>
	Task<PagedResult<PrescriptionListItemDto>> SearchPrescriptionsAsync(
		int? patientId,
		string? query,
		int page,
		int pageSize,
		CancellationToken cancellationToken = default);

	/// <summary>The prescription with its ordered lines, or <c>null</c> if out of visible tenant.</summary>
	Task<PrescriptionDto?> GetPrescriptionAsync(
		int prescriptionId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Create a prescription with at least one line (<c>ERR-M04-02</c>).
	/// Each line with a medication must carry a dosage
	/// (<c>ERR-M04-03</c>, RG-08-01) and a patient allergy against that
	/// medication blocks the whole batch (<c>ERR-M04-10</c>, RG-08-10).
	/// Interactions surface in <see cref="PrescriptionSaveResultDto.Alerts"/>
	/// (non-blocking since execution R6).
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionSaveResultDto>> CreatePrescriptionAsync(
		CreatePrescriptionRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Edit an editable prescription: header, recommendations and lines are
	/// replaced as a whole. Refused with
	/// <see cref="PrescriptionOperationStatus.Locked"/> once the print
	/// document has been generated (<c>ERR-M04-09</c>, RG-08-08); allergies
	/// are re-checked exactly like on creation.
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionSaveResultDto>> UpdatePrescriptionAsync(
		int prescriptionId,
		UpdatePrescriptionRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	// --- Templates ---

	/// <summary>All active templates of the clinic, name ascending.</summary>
	Task<IReadOnlyList<PrescriptionTemplateListItemDto>> GetTemplatesAsync(
		CancellationToken cancellationToken = default);

	/// <summary>The template with its ordered lines, or <c>null</c> if out of visible tenant.</summary>
	Task<PrescriptionTemplateDto?> GetTemplateAsync(
		int templateId,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Create a template. Each line must carry a template name, diagnosis or
	/// recommendation (non-blank); the name is unique per clinic
	/// (<c>ERR-M04-07</c>).
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionTemplateDto>> CreateTemplateAsync(
		SavePrescriptionTemplateRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Edit a template. Lines are replaced as a whole; the invariants of
	/// <see cref="CreateTemplateAsync"/> (non-blank line, unique name) apply.
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionTemplateDto>> UpdateTemplateAsync(
		int templateId,
		SavePrescriptionTemplateRequest request,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Soft delete a template. Already-applied copies are unaffected.</summary>
	Task<PrescriptionOperationResult> DeactivateTemplateAsync(
		int templateId,
		PrescriptionActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Apply a template into a patient + practitioner context: runs
	/// <see cref="CreatePrescriptionAsync"/> with the copied lines and links
	/// the new prescription back to the template (RG-08-06).
	/// </summary>
	Task<PrescriptionOperationResult<PrescriptionTemplateApplicationDto>> ApplyTemplateAsync(
		int templateId,
		ApplyPrescriptionTemplateRequest request,
		CancellationToken cancellationToken = default);
}
