namespace SelvoMex.Domain.Enums;

/// <summary>Role of a workstation in the practice.</summary>
public enum WorkstationRole
{
    /// <summary>Reception desk.</summary>
    Reception = 1,

    /// <summary>Practitioner's station.</summary>
    Doctor = 2,

    /// <summary>Any other station.</summary>
    Other = 3,

    /// <summary>Reception desk (other name of <see cref="Reception"/>).</summary>
    Receptionniste = Reception
}
