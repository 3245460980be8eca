namespace SelvoMex.Domain.Enums;

/// <summary>Unit of a tax parameter value.</summary>
public enum TaxParameterUnit
{
    /// <summary>Percentage.</summary>
    Percent = 1,

    /// <summary>Amount in dinars.</summary>
    AmountDa = 2,

    /// <summary>Plain count.</summary>
    Count = 3
}
