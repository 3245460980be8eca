namespace SelvoMex.Domain.Enums;

/// <summary>Unit of a tax parameter value.</summary>
public enum TaxParameterUnit
{
    /// <summary>Percentage.</summary>
    Percent = 1,

    /// <summary>Amount in dinars.</summary>
    AmountDa = 2,

    /// <summary>Plain count.</summary>
    Count = 3,

    /// <summary>Amount in dinars (other name of <see cref="AmountDa"/>).</summary>
    Amount = AmountDa,

    /// <summary>Coded value (an option number, not a quantity).</summary>
    Code = 4
}
