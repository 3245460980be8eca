namespace SelvoMex.Domain.Contracts.Imaging;

/// <summary>
/// Compact dropdown entry pairing a <c>consultations.id</c> with a
/// doctor-readable label (date + doctor + motive). Returned by
/// <c>GetConsultationOptionsAsync</c> so the import form can populate
/// its consultation picker without forcing the UI to chain a per-
/// consultation lookup with the doctor and dossier modules.
/// </summary>
public sealed record ImagingConsultationOptionDto(int Id, string Label);
