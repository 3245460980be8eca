namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Stable codes returned by M04 prescription services. PRD table:
/// <c>PRD/20-Erreurs-et-messages.md</c>.
/// </summary>
public static class PrescriptionErrorCodes
{
	/// <summary>A prescription line has no medication and no free-text name.</summary>
	public const string LineWithoutMedicationOrText = "ERR-M04-01";

	/// <summary>A prescription needs at least one line.</summary>
	public const string PrescriptionWithoutLine = "ERR-M04-02";

	/// <summary>Dosage is required on a medication line (RG-08-01 Universal Dosing).</summary>
	public const string DosageRequired = "ERR-M04-03";

	/// <summary>A medication is already used on another line of the same prescription.</summary>
	public const string MedicationDuplicate = "ERR-M04-04";

	/// <summary>Weight is outside <c>[0.4 ; 300]</c> kilograms.</summary>
	public const string WeightInvalid = "ERR-M04-05";

	/// <summary>The picked dose is not one of the stored ones for this tariff.</summary>
	public const string SelectedDoseOutOfRange = "ERR-M04-06";

	/// <summary>A template with the same name already exists in the clinic.</summary>
	public const string TemplateNameDuplicate = "ERR-M04-07";

	/// <summary>Interactions found between medications. Informative; non-blocking since execution R6.</summary>
	public const string InteractionWarning = "ERR-M04-08";

	/// <summary>A prescription that already has a print document can no longer be modified (RG-08-08).</summary>
	public const string PrescriptionPrinted = "ERR-M04-09";

	/// <summary>An allergen substance matches a medication of the prescription (RG-08-10).</summary>
	public const string AllergyDetected = "ERR-M04-10";
}
