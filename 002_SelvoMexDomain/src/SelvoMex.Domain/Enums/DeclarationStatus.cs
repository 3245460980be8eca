namespace SelvoMex.Domain.Enums;

/// <summary>Progress of a tax or social declaration.</summary>
public enum DeclarationStatus
{
    /// <summary>Being prepared.</summary>
    Draft = 1,

    /// <summary>Document generated.</summary>
    Generated = 2,

    /// <summary>Filed with the administration.</summary>
    Filed = 3,

    /// <summary>Paid.</summary>
    Paid = 4
}
