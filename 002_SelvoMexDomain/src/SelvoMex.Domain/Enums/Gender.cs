namespace SelvoMex.Domain.Enums;

/// <summary>Gender of a person.</summary>
public enum Gender
{
    /// <summary>Male.</summary>
    Male = 1,

    /// <summary>Female.</summary>
    Female = 2
}
