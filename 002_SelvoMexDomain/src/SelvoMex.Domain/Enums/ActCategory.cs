namespace SelvoMex.Domain.Enums;

/// <summary>Category of a clinical act.</summary>
public enum ActCategory
{
    /// <summary>Conservative dentistry.</summary>
    DC = 1,

    /// <summary>Dentofacial orthopaedics.</summary>
    ODF = 2,

    /// <summary>Periodontics.</summary>
    PARO = 3,

    /// <summary>Pathology.</summary>
    PATHO = 4,

    /// <summary>Prosthesis.</summary>
    Prosthesis = 5,

    /// <summary>Implantology.</summary>
    Implant = 6
}
