using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Czysta arytmetyka magazynu (bez IO).
/// </summary>
public static class StockRules
{
    /// <summary>Tolerancja — wartości o module ≤ Epsilon traktowane jako 0.</summary>
    public const double Epsilon = 1e-9;

    /// <summary>
    /// Mapuje typ ruchu na zmianę stanu: Issue zmniejsza stan o
    /// <paramref name="quantity"/>, pozostałe typy dodają ją ze znakiem z wywołania.
    /// </summary>
    public static double Delta(StockMovementType type, double quantity) => type switch
    {
        StockMovementType.In => quantity,
        StockMovementType.Out => -quantity,
        _ => quantity,
    };

    /// <summary>
    /// Count wymaga ilości różnej od 0; pozostałe typy — ilości dodatniej.
    /// </summary>
    public static bool IsQuantityAcceptable(StockMovementType type, double quantity)
    {
        // Adjustment may correct stock in either direction, so only near-zero values are rejected.
        // Other types need a strictly positive quantity above Epsilon.
        if (type == StockMovementType.Adjustment) return Math.Abs(quantity) > Epsilon;
        return quantity > Epsilon;
    }

    /// <summary>
    /// Stosuje typ ruchu na stan. Gdy |wynik| ≤ Epsilon, stan
    /// traktujemy jako dokładnie 0.
    /// </summary>
    public static double Apply(double current, StockMovementType type, double quantity)
    {
        var after = current + Delta(type, quantity);
        // Snaps rounding noise to zero, so 0.3 − 0.1 − 0.2 (about −2.8e-17) is stored as 0 rather
        // than a tiny negative value.
        return Math.Abs(after) <= Epsilon ? 0d : after;
    }

    /// <summary>
    /// Uses the same raw sum as Apply. Any result that Apply would snap to 0, such as 1 −
    /// 1.0000000001, is not reported as negative.
    /// </summary>
    public static bool WouldGoNegative(double current, StockMovementType type, double quantity)
        => current + Delta(type, quantity) < -Epsilon;

    /// <summary>
    /// Prawda przy przejściu before→after przez próg w dół.
    /// Próg 0 wyłącza sprawdzenie.
    /// </summary>
    public static bool CrossesThreshold(double before, double after, double threshold)
        => threshold > Epsilon && before > threshold + Epsilon && after <= threshold + Epsilon;

    /// <summary>Quantity ≤ próg (próg 0 wyłącza sprawdzenie).</summary>
    public static bool IsLow(double quantity, double threshold)
        => threshold > Epsilon && quantity <= threshold + Epsilon;

    /// <summary>
    /// Pozycja bez ilości (Quantity ≤ Epsilon).
    /// </summary>
    public static bool IsOutOfStock(double quantity) => quantity <= Epsilon;

    /// <summary>
    /// Wygasła, gdy data ważności jest nie późniejsza niż <paramref name="today"/>.
    /// </summary>
    public static bool IsExpired(DateOnly? expiryDate, DateOnly today)
        => expiryDate is { } d && d <= today;

    /// <summary>
    /// The window is (today, today + leadDays]: today itself counts as expired. With leadDays 7 on
    /// the 10th, this covers the 11th to the 17th. A leadDays of 0 or less is always false.
    /// </summary>
    public static bool IsExpiringSoon(DateOnly? expiryDate, DateOnly today, int leadDays)
        => expiryDate is { } d && d > today && d <= today.AddDays(leadDays);

    /// <summary>
    /// Wartość linii w groszach; bez kosztu jednostkowego daje 0.
    /// </summary>
    public static long LineValueCts(double quantity, long? unitCostCts)
        => unitCostCts is { } u ? (long)Math.Round(quantity * u, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Puste pole countedQty → null (NIE 0); policzone zero daje różnicę
    /// względem stanu teoretycznego.
    /// </summary>
    public static double? Difference(double theoreticalQty, double? countedQty)
        => countedQty is not null ? countedQty.Value - theoreticalQty : null;

    public static bool NeedsAdjustment(double theoreticalQty, double? countedQty)
    {
        var diff = Difference(theoreticalQty, countedQty);
        // An uncounted item (null) never needs adjustment. Counted 0 against a theoretical 5 gives
        // −5, which does.
        return diff is not null && Math.Abs(diff.Value) > Epsilon;
    }

    /// <summary>
    /// Jeśli <paramref name="movedOn"/> jest dniem bieżącym lokalnie, zwraca
    /// pełny bieżący timestamp; inaczej północ tego dnia.
    /// </summary>
    public static DateTime ResolveMovedAt(DateOnly movedOn, DateTime localNow)
        => movedOn == DateOnly.FromDateTime(localNow) ? localNow : movedOn.ToDateTime(TimeOnly.MinValue);
}
