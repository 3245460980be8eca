namespace SelvoMex.Domain.Enums;

/// <summary>Recorded state of a tooth.</summary>
public enum ToothState
{
    /// <summary>Healthy.</summary>
    Healthy = 1,

    /// <summary>Decayed.</summary>
    Decayed = 2,

    /// <summary>Filled.</summary>
    Filled = 3,

    /// <summary>Root-canal treated.</summary>
    RootTreated = 4,

    /// <summary>Crowned.</summary>
    Crowned = 5,

    /// <summary>Prosthetic element.</summary>
    ProstheticElement = 6,

    /// <summary>Implant placed.</summary>
    ImplantPlaced = 7,

    /// <summary>To be extracted.</summary>
    ToExtract = 8,

    /// <summary>Extracted.</summary>
    Extracted = 9,

    /// <summary>Missing.</summary>
    Missing = 10,

    /// <summary>Mobile.</summary>
    Mobile = 11,

    /// <summary>Fractured.</summary>
    Fractured = 12,

    /// <summary>Root-canal treated (other name of <see cref="RootTreated"/>).</summary>
    RootCanalTreated = RootTreated,

    /// <summary>Implant placed (other name of <see cref="ImplantPlaced"/>).</summary>
    Implant = ImplantPlaced,

    /// <summary>Replaced by a removable prosthesis.</summary>
    RemovableProsthesis = 13,

    /// <summary>Pits and fissures sealed.</summary>
    Sealed = 14,

    /// <summary>Carries an orthodontic appliance.</summary>
    Orthodontics = 15
}
