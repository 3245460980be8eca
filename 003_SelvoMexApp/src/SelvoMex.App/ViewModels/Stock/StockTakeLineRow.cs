using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.Domain.Contracts.Stock;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Editable line of an open arrêté — the user types the counted quantity and the
/// difference against the theoretical stock is derived live (Stock §8.5, I2).
/// A blank count means "not counted": only counted lines are applied on close.
/// </summary>
public sealed partial class StockTakeLineRow : ObservableObject
{
    private readonly double _theoreticalQty;
    private readonly Action _onCountedChanged;

    private StockTakeLineRow(StockTakeLineDto dto, Action onCountedChanged)
    {
        _theoreticalQty = dto.TheoreticalQty;
        _onCountedChanged = onCountedChanged;

        Id = dto.Id;
        StockItemId = dto.StockItemId;
        ItemName = dto.ItemName;
        Unit = dto.Unit;
        TheoreticalText = StockText.FormatQuantity(dto.TheoreticalQty);
        // Assigns the field rather than the property so the change hook, and with it the parent
        // callback, does not fire while the row is being built.
        counted = dto.CountedQty is { } qty ? StockText.FormatQuantity(qty) : string.Empty;
        // Needed because the field assignment above skips OnCountedChanged.
        ApplyDifference();
    }

    public int Id { get; }

    public int StockItemId { get; }

    public string ItemName { get; }

    public string Unit { get; }

    public string TheoreticalText { get; }

    [ObservableProperty]
    private bool isShort;

    [ObservableProperty]
    private bool isOver;

    /// <summary>The counted quantity as typed (comma or point accepted).</summary>
    [ObservableProperty]
    private string counted = string.Empty;

    /// <summary>
    /// Empty only for a blank or unparseable count; a counted line always gets text, "0" when it
    /// matches.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCounted))]
    private string differenceText = string.Empty;

    /// <summary>True once the line has been counted — drives the status badge.</summary>
    public bool IsCounted => DifferenceText.Length > 0;

    /// <summary>The counted quantity, or null when the count is blank.</summary>
    public double? CountedQuantity => StockText.TryParseQuantity(Counted, out var qty) ? qty : null;

    public static StockTakeLineRow From(StockTakeLineDto dto, Action onCountedChanged)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new StockTakeLineRow(dto, onCountedChanged);
    }

    private void ApplyDifference()
    {
        // Text that does not parse, such as "abc", is handled like a blank count.
        if (CountedQuantity is not { } counted)
        {
            DifferenceText = string.Empty;
            IsShort = false;
            IsOver = false;
            return;
        }

        var diff = counted - _theoreticalQty;
        DifferenceText = StockText.FormatSignedQuantity(diff);
        // The epsilon keeps rounding noise from flagging a line: 0.1 + 0.2 counted against 0.3 is
        // neither short nor over.
        IsShort = diff < -StockText.QuantityEpsilon;
        IsOver = diff > StockText.QuantityEpsilon;
    }

    partial void OnCountedChanged(string value)
    {
        ApplyDifference();
        // Runs after the difference is recomputed, so the parent sees the new state.
        _onCountedChanged?.Invoke();
    }
}
