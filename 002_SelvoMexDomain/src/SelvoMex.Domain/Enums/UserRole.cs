namespace SelvoMex.Domain.Enums;

/// <summary>Role of a user account.</summary>
public enum UserRole
{
    /// <summary>Administrator.</summary>
    Admin = 1,

    /// <summary>Practitioner.</summary>
    Doctor = 2,

    /// <summary>Secretary.</summary>
    Secretary = 3,

    /// <summary>Administrator (other name of <see cref="Admin"/>).</summary>
    SuperAdmin = Admin,

    /// <summary>Dental practitioner (other name of <see cref="Doctor"/>).</summary>
    Dentist = Doctor,

    /// <summary>Physician (other name of <see cref="Doctor"/>).</summary>
    Medecin = Doctor,

    /// <summary>Accountant.</summary>
    Accountant = 4
}
