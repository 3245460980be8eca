namespace SelvoMex.Domain.Enums;

/// <summary>How often a fiscal deadline recurs.</summary>
public enum DeadlinePeriodicity
{
    /// <summary>Every month.</summary>
    Monthly = 1,

    /// <summary>Every quarter.</summary>
    Quarterly = 2,

    /// <summary>Every year.</summary>
    Annual = 3,

    /// <summary>Every year (other name of <see cref="Annual"/>).</summary>
    Yearly = Annual
}
