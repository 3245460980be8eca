namespace SelvoMex.App.ViewModels.Stock;

/// <summary>Visual tone of a stock state badge, low to high.</summary>
public enum StockBadgeTone
{
    /// <summary>
    /// Neutral is 0, so an unset tone falls back to Neutral.
    /// </summary>
    Neutral = 0,
    Warning = 1,
    Danger = 2
}
