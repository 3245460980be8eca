using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Mouvement de stock (registre append-only) : une erreur se corrige par un mouvement inverse.
/// </summary>
public class StockMovement
{
    public int Id { get; set; }
    public int StockItemId { get; set; }
    public StockItem StockItem { get; set; } = null!;
    public StockMovementType Type { get; set; }

    /// <summary>Quantité : positive pour une entrée ou une sortie, signée pour une régularisation.</summary>
    public double Quantity { get; set; }

    /// <summary>Date et heure (locales) du mouvement.</summary>
    public DateTime MovedAt { get; set; }

    public string? Notes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
