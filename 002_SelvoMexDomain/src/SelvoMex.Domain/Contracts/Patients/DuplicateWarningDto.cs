namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Candidat dupliqué retourné au caissier lors du check-in en front-desk.
/// <c>SamePhone</c> et <c>SameName</c> expliquent au caissier pourquoi
/// ce candidat a matché.
/// </summary>
public sealed record DuplicateWarningDto(
    int Id,
    string LastName,
    string FirstName,
    string Phone,
    string Barcode,
    bool SamePhone,
    bool SameName);
