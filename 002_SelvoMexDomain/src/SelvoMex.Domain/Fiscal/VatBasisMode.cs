namespace SelvoMex.Domain.Fiscal;

/// <summary>How VAT relates to an entered amount.</summary>
public enum VatBasisMode
{
    /// <summary>VAT is computed on top of the amount.</summary>
    OnAmount = 1,

    /// <summary>VAT is already included in the amount.</summary>
    IncludedInAmount = 2
}
