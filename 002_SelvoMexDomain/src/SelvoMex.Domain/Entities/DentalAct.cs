using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Acte du référentiel tarifaire (catalogue), prix en DA.</summary>
public class DentalAct
{
    public int Id { get; set; }

    /// <summary>Code unique de l'acte (ex. DC-001).</summary>
    public string Code { get; set; } = string.Empty;

    public string LabelFr { get; set; } = string.Empty;

    public string LabelAr { get; set; } = string.Empty;

    public ActCategory Category { get; set; }

    /// <summary>Tarif de référence en DA.</summary>
    public decimal Price { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }
}
