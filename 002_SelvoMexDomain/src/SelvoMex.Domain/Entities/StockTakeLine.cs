namespace SelvoMex.Domain.Entities;

/// <summary>
/// Ligne de comptage d'un inventaire pour un article.
/// </summary>
public class StockTakeLine
{
    public int Id { get; set; }
    public int StockTakeId { get; set; }
    public int StockItemId { get; set; }
    public StockItem StockItem { get; set; } = null!;

    /// <summary>Quantité théorique (en stock) de l'article au moment du comptage.</summary>
    public double TheoreticalQty { get; set; }

    /// <summary>Quantité comptée ; <c>null</c> tant que l'article n'est pas compté.</summary>
    public double? CountedQty { get; set; }
}
