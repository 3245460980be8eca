using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Profil fiscal du cabinet, versionné par date d'effet : le profil en vigueur est le plus récent
/// dont <see cref="EffectiveFrom"/> précède la date considérée.
/// </summary>
public class FiscalProfile
{
    public int Id { get; set; }

    /// <summary>Raison sociale ou nom d'exercice.</summary>
    public string BusinessName { get; set; } = string.Empty;

    /// <summary>Numéro d'identification fiscale.</summary>
    public string? Nif { get; set; }

    /// <summary>Numéro d'identification statistique.</summary>
    public string? Nis { get; set; }

    /// <summary>Article d'imposition.</summary>
    public string? TaxArticle { get; set; }

    /// <summary>Centre / inspection des impôts de rattachement.</summary>
    public string? TaxOffice { get; set; }

    public TaxRegime Regime { get; set; }

    /// <summary>Assujetti à la TVA.</summary>
    public bool IsVatLiable { get; set; }

    public int EmployeeCount { get; set; }

    public CnasPeriodicity CnasPeriodicity { get; set; }

    /// <summary>Date d'entrée en vigueur de cette version du profil.</summary>
    public DateOnly EffectiveFrom { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
