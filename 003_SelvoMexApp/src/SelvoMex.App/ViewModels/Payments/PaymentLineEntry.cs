using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// One payment line inside the recording panel — a localized method chip group
/// plus the line's typed amount — and a <c>Changed</c> event raised whenever the
/// method or amount changes so the panel refreshes its live total.
/// </summary>
public sealed partial class PaymentLineEntry : ObservableObject
{
    /// <summary>Initializes a new instance of the <see cref="PaymentLineEntry"/> class.</summary>
    /// <param name="groupName">This row's chip-group name, keeping each row independent.</param>
    /// <param name="localization">The localization service resolving the method labels.</param>
    /// <param name="amountCts">The line's pre-filled amount in centimes, if any.</param>
    public PaymentLineEntry(string groupName, LocalizationService localization, long? amountCts)
    {
        ArgumentNullException.ThrowIfNull(localization);

        this.GroupName = groupName;
        // Writing the field skips OnAmountTextChanged, so construction never raises Changed. With
        // no amount, the text starts empty.
        this.amountText = amountCts is { } cts ? PaymentText.FormatAmount(cts) : string.Empty;

        this.Methods = [];

        // There is one chip per enum value, in enum value order. Cash starts selected to match
        // SelectedMethod's initializer; changing one default requires changing the other.
        foreach (PaymentMethod value in System.Enum.GetValues<PaymentMethod>())
        {
            PaymentMethodOption option = new(value, localization, isSelected: value == PaymentMethod.Cash);
            // Each chip is subscribed once and is held only by Methods for the life of this entry.
            option.PropertyChanged += this.OnMethodOptionChanged;
            this.Methods.Add(option);
        }
    }

    /// <summary>Gets the method chips, one per <see cref="PaymentMethod"/> value.</summary>
    public ObservableCollection<PaymentMethodOption> Methods { get; }

    /// <summary>
    /// Raised whenever this line's method or amount changes, so the panel
    /// refreshes the live total.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Gets the group name keeping this row's chip-group independent.</summary>
    public string GroupName { get; }

    /// <summary>Gets the method currently chosen for this line.</summary>
    public PaymentMethod SelectedMethod { get; private set; } = PaymentMethod.Cash;

    /// <summary>
    /// Parses the line's typed amount into centimes. Tolerates a comma decimal
    /// separator and whitespace digit grouping.
    /// </summary>
    /// <param name="amountCts">The parsed amount, when the method returns <see langword="true"/>.</param>
    /// <returns><see langword="true"/> when the typed amount is a valid number.</returns>
    public bool TryGetAmountCts(out long amountCts) => PaymentText.TryParseAmountCts(this.AmountText, out amountCts);

    /// <summary>Re-resolves each method chip's label from the current language.</summary>
    /// <param name="localization">The localization service resolving the method labels.</param>
    public void ApplyLabels(LocalizationService localization)
    {
        // There is no null check here; each chip's ApplyLabels throws on a null localization
        // instead.
        foreach (PaymentMethodOption option in this.Methods)
        {
            option.ApplyLabels(localization);
        }
    }

    /// <summary>
    /// Adopts the chip a method selection landed on and raises <see cref="Changed"/>;
    /// ignores the chip that was deselected, whose selection state echoes the change.
    /// </summary>
    private void OnMethodOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A chip turning false is ignored, so only the newly selected chip updates SelectedMethod
        // and raises Changed.
        if (e.PropertyName != nameof(PaymentMethodOption.IsSelected)
            || sender is not PaymentMethodOption { IsSelected: true } chip)
        {
            return;
        }

        // SelectedMethod changes only here. If chips are cleared without a new one being selected,
        // it keeps the last chosen method.
        this.SelectedMethod = chip.Value;
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    [ObservableProperty]
    private string amountText;

    /// <summary>
    /// Changed fires on every edit, including text that does not parse. Listeners must cope with
    /// TryGetAmountCts returning false.
    /// </summary>
    partial void OnAmountTextChanged(string value)
    {
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Gets or sets a value indicating whether this row may be removed.</summary>
    [ObservableProperty]
    private bool canRemove;
}
