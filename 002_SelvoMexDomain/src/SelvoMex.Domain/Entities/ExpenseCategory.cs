namespace SelvoMex.Domain.Entities;

/// <summary>
/// Catégorie de charges, libellée en français et en arabe.
/// </summary>
public class ExpenseCategory
{
    public int Id { get; set; }

    public string LabelFr { get; set; } = string.Empty;

    public string LabelAr { get; set; } = string.Empty;

    /// <summary>Valeur proposée pour <see cref="ExpenseEntry.IsDeductible"/> à la saisie.</summary>
    public bool IsDeductibleByDefault { get; set; }

    /// <summary>Rang d'affichage (listes et rapports).</summary>
    public int DisplayOrder { get; set; }

    /// <summary>Catégorie livrée par le système (semée).</summary>
    public bool IsSystem { get; set; }

    public bool IsActive { get; set; } = true;
}
