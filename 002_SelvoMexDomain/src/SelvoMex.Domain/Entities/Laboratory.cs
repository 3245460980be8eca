namespace SelvoMex.Domain.Entities;

/// <summary>
/// Laboratoire de prothèse destinataire des bons de travaux.
/// </summary>
public class Laboratory
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}
