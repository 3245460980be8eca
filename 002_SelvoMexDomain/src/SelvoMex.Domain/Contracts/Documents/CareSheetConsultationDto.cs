namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>Consultation regroupant ses actes dans la fiche de soins.</summary>
public sealed record CareSheetConsultationDto(
    DateOnly Date,
    IReadOnlyList<CareSheetActDto> Acts);
