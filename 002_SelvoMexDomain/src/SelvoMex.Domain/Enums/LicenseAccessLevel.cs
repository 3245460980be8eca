namespace SelvoMex.Domain.Enums;

/// <summary>What the licence currently allows.</summary>
public enum LicenseAccessLevel
{
    /// <summary>Full use.</summary>
    Full = 1,

    /// <summary>Reading only.</summary>
    ReadOnly = 2,

    /// <summary>No use.</summary>
    Blocked = 3
}
