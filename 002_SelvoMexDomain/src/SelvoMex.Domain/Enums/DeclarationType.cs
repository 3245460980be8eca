namespace SelvoMex.Domain.Enums;

/// <summary>Kind of tax or social declaration.</summary>
public enum DeclarationType
{
    /// <summary>G50 form.</summary>
    G50 = 1,

    /// <summary>G12 form.</summary>
    G12 = 2,

    /// <summary>G12 bis form.</summary>
    G12Bis = 3,

    /// <summary>G13 form.</summary>
    G13 = 4,

    /// <summary>G1 form.</summary>
    G1 = 5,

    /// <summary>DAS annual salary declaration.</summary>
    Das = 6,

    /// <summary>CASNOS declaration.</summary>
    Casnos = 7,

    /// <summary>Quarterly CNAS declaration.</summary>
    CnasQuarter = 8
}
