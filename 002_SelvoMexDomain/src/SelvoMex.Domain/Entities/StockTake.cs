using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Inventaire physique ; un seul brouillon ouvert à la fois, définitif une fois clos.
/// </summary>
public class StockTake
{
    public int Id { get; set; }
    public DateOnly TakeDate { get; set; }
    public StockTakeStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
