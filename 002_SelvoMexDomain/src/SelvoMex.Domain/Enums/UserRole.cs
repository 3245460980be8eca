namespace SelvoMex.Domain.Enums;

/// <summary>Role of a user account.</summary>
public enum UserRole
{
    /// <summary>Administrator.</summary>
    Admin = 1,

    /// <summary>Practitioner.</summary>
    Doctor = 2,

    /// <summary>Secretary.</summary>
    Secretary = 3
}
