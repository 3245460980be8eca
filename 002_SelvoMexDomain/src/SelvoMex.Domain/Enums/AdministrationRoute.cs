namespace SelvoMex.Domain.Enums;

/// <summary>How a prescribed medication is administered.</summary>
public enum AdministrationRoute
{
    /// <summary>By mouth.</summary>
    Oral = 1,

    /// <summary>By injection.</summary>
    Injectable = 2,

    /// <summary>Applied locally.</summary>
    Topical = 3,

    /// <summary>Rectal route.</summary>
    Rectal = 4,

    /// <summary>Mouthwash.</summary>
    Mouthwash = 5,

    /// <summary>Any other route.</summary>
    Other = 9
}
