namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// The bare practitioner record shape.
/// </summary>
public sealed record PractitionerDto(
    int Id,
    string FullName,
    string? Specialty,
    string? ColorHex);
