namespace SelvoMex.Domain.Enums;

/// <summary>Tax regime of the practice.</summary>
public enum TaxRegime
{
    /// <summary>Single flat tax (IFU).</summary>
    Ifu = 1,

    /// <summary>Simplified real regime.</summary>
    SimplifiedReal = 2
}
