using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Article de stock (M10) ; sa quantité est la somme signée de ses mouvements.
/// </summary>
public class StockItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public StockItemCategory Category { get; set; }

    /// <summary>Unité de comptage (boîte, flacon…).</summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>Quantité en stock (jamais négative).</summary>
    public double Quantity { get; set; }

    /// <summary>Seuil d'alerte de stock bas ; 0 désactive l'alerte.</summary>
    public double AlertThreshold { get; set; }

    public DateOnly? ExpiryDate { get; set; }

    /// <summary>Coût unitaire en dinars ; <c>null</c> si l'article n'est pas valorisé.</summary>
    public decimal? UnitCost { get; set; }

    /// <summary>Article actif ; un article archivé est conservé pour l'historique.</summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
