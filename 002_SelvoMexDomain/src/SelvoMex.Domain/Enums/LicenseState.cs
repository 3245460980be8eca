namespace SelvoMex.Domain.Enums;

/// <summary>State of the licence.</summary>
public enum LicenseState
{
    /// <summary>Not activated yet.</summary>
    NotActivated = 1,

    /// <summary>Active.</summary>
    Active = 2,

    /// <summary>Active, close to its end.</summary>
    ExpiringSoon = 3,

    /// <summary>Past its end.</summary>
    Expired = 4,

    /// <summary>Not valid.</summary>
    Invalid = 5,

    /// <summary>Trial period.</summary>
    Trial = 6,

    /// <summary>Trial period over.</summary>
    TrialExpired = 7,

    /// <summary>Disabled.</summary>
    Disabled = 8,

    /// <summary>Suspended.</summary>
    Suspended = 9,

    /// <summary>Revoked.</summary>
    Revoked = 10,

    /// <summary>Demonstration installation.</summary>
    Demo = 11,

    /// <summary>Licence check turned off for development.</summary>
    DevelopmentBypass = 12,

    /// <summary>Free tier over.</summary>
    FreeTierExpired = 13
}
