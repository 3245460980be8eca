using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>One selectable method chip — its enum value, its localized label, and its selected state.</summary>
public sealed partial class PaymentMethodOption : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PaymentMethodOption"/> class.
    /// </summary>
    /// <param name="value">The payment method this chip represents.</param>
    /// <param name="localization">The localization service resolving the label.</param>
    /// <param name="isSelected">Whether the chip starts selected.</param>
    public PaymentMethodOption(PaymentMethod value, LocalizationService localization, bool isSelected)
    {
        this.Value = value;
        // The field is set directly, so the starting selection raises no PropertyChanged.
        // PaymentLineEntry subscribes only after construction.
        this.isSelected = isSelected;

        // The label is resolved during construction, and a null localization throws here. A chip
        // therefore never exists without a label.
        this.ApplyLabels(localization);
    }

    /// <summary>Gets the payment method this chip represents.</summary>
    public PaymentMethod Value { get; }

    /// <summary>Re-resolves the localized label from the current language.</summary>
    /// <param name="localization">The localization service resolving the label.</param>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        this.LabelText = PaymentText.FormatMethod(localization, this.Value);
    }

    [ObservableProperty]
    private string labelText = string.Empty;

    /// <summary>
    /// The generated setter notifies on both selecting and deselecting. PaymentLineEntry filters on
    /// this property's name.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
