namespace SelvoMex.Domain.Entities;

/// <summary>Médicament du référentiel (catalogue importé ou ajouté par l'utilisateur).</summary>
public class Medication
{
    public int Id { get; set; }

    /// <summary>Nom commercial.</summary>
    public string CommercialName { get; set; } = string.Empty;

    /// <summary>DCI (dénomination commune internationale).</summary>
    public string Inn { get; set; } = string.Empty;

    /// <summary>Forme galénique.</summary>
    public string Form { get; set; } = string.Empty;

    /// <summary>Dosage (ex. « 250 mg/5 ml »), rapproché des règles de dose.</summary>
    public string Strength { get; set; } = string.Empty;

    /// <summary>Conditionnement, facultatif.</summary>
    public string? Packaging { get; set; }

    /// <summary>Familles d'allergie dérivées de la DCI (séparées), pour les alertes.</summary>
    public string? AllergyFamily { get; set; }

    /// <summary>Médicament personnalisé ajouté par l'utilisateur (hors catalogue).</summary>
    public bool IsCustom { get; set; }

    public bool IsActive { get; set; } = true;
}
