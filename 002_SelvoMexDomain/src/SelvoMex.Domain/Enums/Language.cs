namespace SelvoMex.Domain.Enums;

/// <summary>Language of a message or document.</summary>
public enum Language
{
    /// <summary>French.</summary>
    Fr = 1,

    /// <summary>Arabic.</summary>
    Ar = 2
}
