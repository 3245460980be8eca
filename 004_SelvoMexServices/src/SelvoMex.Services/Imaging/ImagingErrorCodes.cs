namespace SelvoMex.Services.Imaging;

/// <summary>Stable error codes for M11 imaging (PRD/20-Erreurs-et-messages.md).</summary>
public static class ImagingErrorCodes
{
	/// <summary>File format refused: neither JPEG nor PNG.</summary>
	public const string UnsupportedFormat = "ERR-M11-01";

	/// <summary>File exceeds the size limit.</summary>
	public const string FileTooLarge = "ERR-M11-02";

	/// <summary>Tooth number outside the FDI mapping.</summary>
	public const string InvalidToothNumber = "ERR-M11-03";

	/// <summary>Consultation does not belong to this patient.</summary>
	public const string ConsultationNotOfPatient = "ERR-M11-04";

	/// <summary>Identical content already attached and active.</summary>
	public const string DuplicateContent = "AVT-M11-05";

	/// <summary>Original file missing on disk but the row exists.</summary>
	public const string FileMissing = "ERR-M11-06";

	/// <summary>Comparison needs exactly two distinct active images.</summary>
	public const string ComparisonNeedsTwo = "ERR-M11-07";

	/// <summary>Imaging type is required.</summary>
	public const string TypeRequired = "ERR-M11-08";

	/// <summary>Notes too long.</summary>
	public const string NotesTooLong = "ERR-M11-09";
}
