/*
 * One selectable tooth state, or no change, with a bindable label. Unchanged and For are the only
 * ways to build it, because the constructor is private. ApplyLabels chooses the resource lookup
 * from whether a state is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class WorkOrderToothStateOption : ObservableObject
{
    [ObservableProperty]
    private string labelText = string.Empty;

    private WorkOrderToothStateOption(ToothState? state) => State = state;

    /// <summary>
    /// <see langword="null"/> — კბილის მდგომარეობა არ იცვლება.
    /// </summary>
    public ToothState? State { get; }

    public static WorkOrderToothStateOption Unchanged() => new(state: null);

    public static WorkOrderToothStateOption For(ToothState state) => new(state);

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // A set State builds the key from its enum name through string interpolation and reads it
        // as an enum label. A null State falls back to the fixed Unchanged string key.
        LabelText = State is { } state
            ? localization.GetEnumLabel($"ToothState_{state}")
            : localization.GetString("WorkOrders_Placement_Unchanged");
    }
}
