namespace SelvoMex.Domain.Enums;

/// <summary>Filing periodicity of the CNAS declarations.</summary>
public enum CnasPeriodicity
{
    /// <summary>Every month.</summary>
    Monthly = 1,

    /// <summary>Every quarter.</summary>
    Quarterly = 2
}
