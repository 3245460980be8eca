using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.Services.Patients;

/// <summary>
/// Public facade for M01 — patient records. One instance per request scope.
/// </summary>
public interface IPatientService
{
	/// <summary>Paged search by first name, last name, or file code.</summary>
	Task<PagedResult<PatientListItemDto>> SearchAsync(
		string? query, int page, int pageSize, CancellationToken cancellationToken = default);

	/// <summary>Full patient detail.</summary>
	Task<PatientDetailDto> GetAsync(int patientId, CancellationToken cancellationToken = default);

	/// <summary>Create. <c>ERR-M01-02..06</c> on rule violation.</summary>
	Task<PatientOperationResult<PatientDetailDto>> CreateAsync(
		CreatePatientRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Update demographics. <c>ERR-M01-01..06</c>.</summary>
	Task<PatientOperationResult<PatientDetailDto>> UpdateAsync(
		int patientId,
		UpdatePatientRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Logical delete. Requires the reason captured by the caller.
	/// </summary>
	Task<PatientOperationResult> DeleteAsync(
		int patientId,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	// --- Consultations ---

	/// <summary>Active consultations of a patient, newest first.</summary>
	Task<IReadOnlyList<ConsultationDto>> GetConsultationsAsync(
		int patientId, CancellationToken cancellationToken = default);

	/// <summary>Create a consultation. <c>ERR-M01-09</c> / <c>ERR-M01-10</c> on rule violation.</summary>
	Task<PatientOperationResult<ConsultationDto>> CreateConsultationAsync(
		int patientId,
		CreateConsultationRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Update a consultation. <c>ERR-M01-09</c> / <c>ERR-M01-10</c> on rule violation.</summary>
	Task<PatientOperationResult<ConsultationDto>> UpdateConsultationAsync(
		int consultationId,
		CreateConsultationRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	// --- Medical history (M01-F04) ---

	/// <summary>Active medical history entries (allergies, ATCD, etc.), newest first.</summary>
	Task<IReadOnlyList<MedicalHistoryDto>> GetMedicalHistoriesAsync(
		int patientId, CancellationToken cancellationToken = default);

	/// <summary>Create an entry. <c>ERR-M01-14</c> is returned when label is blank.</summary>
	Task<PatientOperationResult<MedicalHistoryDto>> CreateMedicalHistoryAsync(
		int patientId,
		CreateMedicalHistoryRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Logical delete an entry.
	/// </summary>
	Task<PatientOperationResult> DeleteMedicalHistoryAsync(
		int medicalHistoryId,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	// --- Odontogram (M01-F05) ---

	/// <summary>
	/// Load the full odontogram state for a patient: the last recorded
	/// state per FDI tooth (missing teeth get a default outbound row) and
	/// the per-tooth history in chronological order.
	/// </summary>
	Task<OdontogramDto> GetOdontogramAsync(
		int patientId, CancellationToken cancellationToken = default);

	/// <summary>
	/// All recorded entries for one FDI tooth, oldest first. Returns an
	/// empty collection if no entry has been recorded yet.
	/// </summary>
	Task<IReadOnlyList<ToothRecordDto>> GetToothHistoryAsync(
		int patientId,
		int fdiNumber,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Record the latest state of a tooth (append, no update). Validates
	/// rule ODO-02 (FDI in mode range) and ODO-03 (mobility only for milk
	/// / wisdom). Cross-tenant: the source tooth must belong to the caller's
	/// tenant and the patient must too.
	/// </summary>
	Task<PatientOperationResult<ToothStateDto>> UpdateToothStateAsync(
		int patientId,
		int fdiNumber,
		UpdateToothStateRequest request,
		PatientActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Dental act search across code, starting letter and name. An empty
	/// query returns the active acts ordered like the catalogue.
	/// </summary>
	Task<IReadOnlyList<DentalActDto>> SearchDentalActsAsync(
		string? query,
		CancellationToken cancellationToken = default);

	/// <summary>Practitioner picker for the consultation form.</summary>
	Task<IReadOnlyList<PractitionerDto>> GetPractitionersAsync(CancellationToken cancellationToken = default);
}
