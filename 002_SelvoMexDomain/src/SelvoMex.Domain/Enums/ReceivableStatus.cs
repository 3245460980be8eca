namespace SelvoMex.Domain.Enums;

/// <summary>State of an amount owed by a patient.</summary>
public enum ReceivableStatus
{
    /// <summary>Nothing paid yet.</summary>
    Open = 1,

    /// <summary>Partly paid.</summary>
    PartiallyPaid = 2,

    /// <summary>Paid in full.</summary>
    Settled = 3,

    /// <summary>Written off.</summary>
    WrittenOff = 4,

    /// <summary>Past due.</summary>
    Overdue = 5,

    /// <summary>Nothing paid yet (other name of <see cref="Open"/>).</summary>
    Unpaid = Open,

    /// <summary>Partly paid (other name of <see cref="PartiallyPaid"/>).</summary>
    Partial = PartiallyPaid,

    /// <summary>Paid in full (other name of <see cref="Settled"/>).</summary>
    Paid = Settled
}
