namespace SelvoMex.Services.Patients;

/// <summary>
/// Stable codes returned by M01 patient services. PRD table:
/// <c>PRD/20-Erreurs-et-messages.md</c>. UI maps each code to French copy.
/// </summary>
public static class PatientErrorCodes
{
	/// <summary>
	/// Raised when the last name is missing. Only UpdateAsync documents this code (ERR-M01-01..06),
	/// while CreateAsync documents ERR-M01-02..06. The UI maps each code string to French copy, so
	/// these values must stay stable: changing one breaks that mapping.
	/// </summary>
	public const string LastNameRequired = "ERR-M01-01";

	/// <summary>Raised when trimmed first name is empty.</summary>
	public const string FirstNameRequired = "ERR-M01-02";

	/// <summary>Raised when phone is empty.</summary>
	public const string PhoneRequired = "ERR-M01-03";

	/// <summary>Raised when phone does not look like an international or local number.</summary>
	public const string PhoneInvalid = "ERR-M01-04";

	/// <summary>Raised when tooth number is outside both FDI ZSIs or malformed.</summary>
	public const string ToothNumberInvalid = "ERR-M01-05";

	/// <summary>Raised when birth date is in the future.</summary>
	public const string BirthDateInFuture = "ERR-M01-06";

	/// <summary>Raised when the computed age lies outside 0..130.</summary>
	public const string AgeOutOfRange = "ERR-M01-07";

	/// <summary>Raised when a tooth is outside the patient's dentition mode (ODO-02).</summary>
	public const string ToothOutsideDentitionMode = "ERR-M01-08";

	/// <summary>Raised when a consultation lacks the required practitioner (CS-01).</summary>
	public const string PractitionerRequired = "ERR-M01-09";

	/// <summary>Raised when a consultation date is in the future (CS-02).</summary>
	public const string ConsultationDateInFuture = "ERR-M01-10";

	/// <summary>Raised when fee or discount is negative (CS-03).</summary>
	public const string FeeOrDiscountNegative = "ERR-M01-11";

	/// <summary>Raised when a treatment plan is not in a creatable state (TPL-01).</summary>
	public const string TreatmentPlanNotAcceptable = "ERR-M01-12";

	/// <summary>Raised as a warning, non-blocking, when phone or name+birthdate matches another patient.</summary>
	public const string DuplicatePatientWarning = "ERR-M01-13";

	/// <summary>Raised when a medical history entry has a blank type/label (ATCD-01).</summary>
	public const string MedicalHistoryLabelRequired = "ERR-M01-14";
}
