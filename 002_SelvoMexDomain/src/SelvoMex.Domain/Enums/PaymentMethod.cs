namespace SelvoMex.Domain.Enums;

/// <summary>How a payment was made.</summary>
public enum PaymentMethod
{
    /// <summary>Cash.</summary>
    Cash = 1,

    /// <summary>Card.</summary>
    Card = 2,

    /// <summary>Cheque.</summary>
    Cheque = 3,

    /// <summary>Bank transfer.</summary>
    BankTransfer = 4
}
