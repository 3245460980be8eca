namespace SelvoMex.Domain.Entities;

/// <summary>
/// Rubrique d'une déclaration (G50 ou annuelle), figée avec sa déclaration.
/// </summary>
public class G50Line
{
    public int Id { get; set; }
    public int DeclarationId { get; set; }

    /// <summary>Code de la rubrique du formulaire.</summary>
    public string RubricCode { get; set; } = string.Empty;

    public string LabelFr { get; set; } = string.Empty;

    /// <summary>Assiette en dinars.</summary>
    public decimal Base { get; set; }

    /// <summary>Taux en pourcentage ; <c>null</c> pour une rubrique forfaitaire.</summary>
    public double? Rate { get; set; }

    /// <summary>Montant dû en dinars.</summary>
    public decimal Amount { get; set; }
}
