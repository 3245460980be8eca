namespace SelvoMex.Services.Fiscal;

/// <summary>Passage des montants en dinars (entités) aux centimes (contrats M15) et retour.</summary>
public static class FiscalAmounts
{
    private const decimal CentimesPerDinar = 100m;

    /// <summary>Dinars → centimes, arrondi au plus proche (demi-centime loin de zéro).</summary>
    public static long ToCts(decimal amount) =>
        (long)Math.Round(amount * CentimesPerDinar, MidpointRounding.AwayFromZero);

    /// <summary>Centimes → dinars.</summary>
    public static decimal FromCts(long centimes) => centimes / CentimesPerDinar;
}
