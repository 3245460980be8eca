namespace SelvoMex.Domain.Enums;

/// <summary>State of a laboratory work order.</summary>
public enum WorkOrderStatus
{
    /// <summary>Being prepared.</summary>
    Draft = 1,

    /// <summary>Sent to the laboratory.</summary>
    Sent = 2,

    /// <summary>Received from the laboratory.</summary>
    Received = 3,

    /// <summary>At the try-in stage.</summary>
    TryIn = 4,

    /// <summary>Placed in the patient's mouth.</summary>
    Placed = 5,

    /// <summary>Cancelled.</summary>
    Cancelled = 6,

    /// <summary>Placed and closed (other name of <see cref="Placed"/>).</summary>
    Closed = Placed,

    /// <summary>Delivered by the laboratory (other name of <see cref="Received"/>).</summary>
    Delivered = Received
}
