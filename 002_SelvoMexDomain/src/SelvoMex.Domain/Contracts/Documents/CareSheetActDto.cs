namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// Acte unique d'une fiche de soins, avec son label localisé.
/// </summary>
public sealed record CareSheetActDto(
    LocalizedLabel Label,
    int? ToothNumber,
    string? Note);
