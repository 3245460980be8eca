namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// Snapshot de la fiche de soins d'un patient.
///
/// <para>
/// Les plages from/to sont optionnelles (<c>null</c> si non renseignées).
/// </para>
/// </summary>
public sealed record CareSheetDocumentDto(
    int PatientId,
    DocumentPatientDto Patient,
    DateOnly? From,
    DateOnly? To,
    IReadOnlyList<CareSheetConsultationDto> Consultations,
    DateOnly IssuedOn);
