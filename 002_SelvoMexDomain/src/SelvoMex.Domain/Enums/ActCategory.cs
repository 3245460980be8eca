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
    Implant = 6,

    /// <summary>Conservative dentistry (other name of <see cref="DC"/>).</summary>
    Conservative = DC,

    /// <summary>Orthodontics (other name of <see cref="ODF"/>).</summary>
    Orthodontics = ODF,

    /// <summary>Periodontics (other name of <see cref="PARO"/>).</summary>
    Periodontics = PARO,

    /// <summary>Oral surgery (other name of <see cref="PATHO"/>).</summary>
    OralSurgery = PATHO,

    /// <summary>Prosthodontics (other name of <see cref="Prosthesis"/>).</summary>
    Prosthodontics = Prosthesis,

    /// <summary>Implantology (other name of <see cref="Implant"/>).</summary>
    Implantology = Implant
}
