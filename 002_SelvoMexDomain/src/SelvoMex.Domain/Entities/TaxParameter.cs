using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Paramètre fiscal versionné (taux, seuil, montant) : la version applicable est celle dont la
/// période de validité couvre la date considérée.
/// </summary>
public class TaxParameter
{
    public int Id { get; set; }

    /// <summary>Code stable du paramètre (ex. <c>TVA_ACTES</c>, <c>IMMO_SEUIL</c>).</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Valeur, à lire selon <see cref="Unit"/> (pourcentage, montant en dinars, entier).</summary>
    public decimal Value { get; set; }

    public TaxParameterUnit Unit { get; set; }
    public DateOnly StartDate { get; set; }

    /// <summary>Fin de validité ; <c>null</c> tant que la version est en vigueur.</summary>
    public DateOnly? EndDate { get; set; }

    public string? Comment { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
