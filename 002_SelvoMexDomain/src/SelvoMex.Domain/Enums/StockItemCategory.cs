namespace SelvoMex.Domain.Enums;

/// <summary>Category of a stock item.</summary>
public enum StockItemCategory
{
    /// <summary>Consumable.</summary>
    Consumable = 1,

    /// <summary>Material.</summary>
    Material = 2,

    /// <summary>Anything else.</summary>
    Other = 3,

    /// <summary>Dental material (other name of <see cref="Material"/>).</summary>
    DentalMaterial = Material
}
