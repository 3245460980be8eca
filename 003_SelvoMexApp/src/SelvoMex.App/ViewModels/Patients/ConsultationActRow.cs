/*
 * One editable consultation-act row: choosing an act copies its price into the fee, and any change
 * to act, fee or discount recomputes the line total and its text through the injected formatter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelvoMex.App.ViewModels.Patients;

public sealed partial class ConsultationActRow : ObservableObject
{
    private readonly Func<decimal, string> _formatAmount;

    [ObservableProperty]
    private DentalActOption? selectedAct;

    [ObservableProperty]
    private decimal feeDa;

    [ObservableProperty]
    private decimal discountDa;

    [ObservableProperty]
    private string toothNumberText = string.Empty;

    [ObservableProperty]
    private string lineTotalText = string.Empty;

    public ConsultationActRow(IReadOnlyList<DentalActOption> acts, Func<decimal, string> formatAmount)
    {
        Acts = acts;
        _formatAmount = formatAmount;
        // Fills LineTotalText at construction, so the row shows a formatted total before any edit.
        UpdateLineTotal();
    }

    public IReadOnlyList<DentalActOption> Acts { get; }

    /// <summary>
    /// Not clamped: a fee of 1000 with a discount of 1500 gives -500.
    /// </summary>
    public decimal LineTotalDa => FeeDa - DiscountDa;

    private void UpdateLineTotal()
    {
        LineTotalText = _formatAmount(LineTotalDa);
        // LineTotalDa is computed and has no setter of its own, so bindings learn of its change
        // only from this explicit notification.
        OnPropertyChanged(nameof(LineTotalDa));
    }

    partial void OnSelectedActChanged(DentalActOption? value)
    {
        if (value is not null)
        {
            FeeDa = value.PriceDa;
        }

        // Also runs when the selection is cleared, or when the act's price equals the current fee
        // and FeeDa raises no change of its own.
        UpdateLineTotal();
    }

    partial void OnFeeDaChanged(decimal value) => UpdateLineTotal();

    partial void OnDiscountDaChanged(decimal value) => UpdateLineTotal();
}
