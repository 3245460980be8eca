/*
 * Pairs an enum value with a localization key; LabelText stays empty until ApplyLabel looks the
 * key up, and setting it raises property-change notification for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;

namespace SelvoMex.App.ViewModels.Fiscal;

public sealed partial class FiscalChoice<T> : ObservableObject
    where T : struct, Enum
{
    private readonly string _key;

    [ObservableProperty]
    private string labelText = string.Empty;

    public FiscalChoice(T value, string key)
    {
        Value = value;
        _key = key;
    }

    public T Value { get; }

    public void ApplyLabel(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // Calling this again re-reads the same key, so the label can be refreshed at any time.
        LabelText = localization.GetString(_key);
    }
}
