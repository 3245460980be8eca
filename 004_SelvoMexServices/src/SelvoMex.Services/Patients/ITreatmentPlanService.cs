using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.Services.Patients;

/// <summary>
/// Public facade for treatment plans, their items, their scheduled sessions
/// and the negotiated package discounts they collect (M01).
/// </summary>
public interface ITreatmentPlanService
{
	/// <summary>All active plans of a patient, newest first.</summary>
	Task<IReadOnlyList<TreatmentPlanDto>> GetTreatmentPlansAsync(
		int patientId, CancellationToken cancellationToken = default);

	/// <summary>
	/// One plan with its items, sessions and discounts, or <see langword="null"/>
	/// when no visible plan matches the identifier.
	/// </summary>
	Task<TreatmentPlanDto> GetTreatmentPlanAsync(
		int treatmentPlanId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Create a plan. A patient outside the caller's tenant is reported as
	/// missing and no plan is written.
	/// </summary>
	Task<PatientOperationResult<TreatmentPlanDto>> CreateTreatmentPlanAsync(
		int patientId,
		CreateTreatmentPlanRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Update name, notes and prices. Plan must be <c>planned</c> or <c>accepted</c>.</summary>
	Task<PatientOperationResult<TreatmentPlanDto>> UpdateTreatmentPlanAsync(
		int treatmentPlanId,
		UpdateTreatmentPlanRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Logical delete of the plan and everything it contains.</summary>
	Task<PatientOperationResult> DeleteTreatmentPlanAsync(
		int treatmentPlanId, PatientActionContext context, CancellationToken cancellationToken = default);

	/// <summary>
	/// Accept a plan (<c>planned</c> → <c>accepted</c>) and collect its
	/// discounts. A discount becomes a <c>DiscountRecord</c>; one whose
	/// payment mode is <c>or</c> or <c>arbitrated</c> goes to the
	/// discount-arbitrations queue instead and carries no amount — the
	/// durable outcome is reported in
	/// <see cref="TreatmentPlanDto.DiscountArbitrationPending"/>.
	/// </summary>
	Task<PatientOperationResult<TreatmentPlanDto>> AcceptTreatmentPlanAsync(
		int treatmentPlanId,
		AcceptTreatmentPlanRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Abandon a plan (<c>accepted</c> → <c>abandoned</c>). Payments and
	/// receivables already taken against it are not touched.
	/// </summary>
	Task<PatientOperationResult<TreatmentPlanDto>> AbandonTreatmentPlanAsync(
		int treatmentPlanId, PatientActionContext context, CancellationToken cancellationToken = default);

	/// <summary>
	/// Add an act to a plan with its per-tooth reductions
	/// (n teeth × amount → gross − reductions = net).
	/// </summary>
	Task<PatientOperationResult<TreatmentPlanDto>> AddTreatmentPlanItemAsync(
		int treatmentPlanId,
		CreateTreatmentPlanItemRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Replace an item's content and reductions.</summary>
	Task<PatientOperationResult<TreatmentPlanDto>> UpdateTreatmentPlanItemAsync(
		int treatmentPlanId,
		int itemId,
		CreateTreatmentPlanItemRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Remove one item and its reductions from a plan.</summary>
	Task<PatientOperationResult> DeleteTreatmentPlanItemAsync(
		int treatmentPlanId,
		int itemId,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Schedule a session on a plan.</summary>
	Task<PatientOperationResult<TreatmentPlanDto>> AddTreatmentSessionAsync(
		int treatmentPlanId,
		CreateTreatmentSessionRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Replace a session's fields (status, appointment, notes…).</summary>
	Task<PatientOperationResult<TreatmentPlanDto>> UpdateTreatmentSessionAsync(
		int treatmentPlanId,
		int sessionId,
		CreateTreatmentSessionRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Remove a session from a plan.</summary>
	Task<PatientOperationResult> DeleteTreatmentSessionAsync(
		int treatmentPlanId,
		int sessionId,
		PatientActionContext context,
		CancellationToken cancellationToken = default);
}
