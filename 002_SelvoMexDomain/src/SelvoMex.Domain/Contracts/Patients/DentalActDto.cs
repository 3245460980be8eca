using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Projection de lecture d'un acte dentaire (catalogue) exposée aux clients HTTP.
/// <c>PriceCts</c> porte le prix de l'acte.
/// </summary>
public sealed record DentalActDto(
    int Id,
    string Code,
    string LabelFr,
    string LabelAr,
    ActCategory Category,
    long PriceCts);
