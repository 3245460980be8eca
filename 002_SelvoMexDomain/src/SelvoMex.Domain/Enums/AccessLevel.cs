namespace SelvoMex.Domain.Enums;

/// <summary>Level of access granted on a module.</summary>
public enum AccessLevel
{
    /// <summary>No access.</summary>
    None = 0,

    /// <summary>Read-only access.</summary>
    Read = 1,

    /// <summary>Read and write access.</summary>
    Write = 2
}
