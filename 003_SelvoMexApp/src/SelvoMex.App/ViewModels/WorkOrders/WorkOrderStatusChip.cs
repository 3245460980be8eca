namespace SelvoMex.App.ViewModels.WorkOrders;

using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

/// <summary>
/// One entry of the status filter chip list.
/// </summary>
/// <remarks>
/// <see cref="Status"/> null is the "all" chip; a concrete status narrows the queue. The label text is
/// observable so the chips can be re-labelled without rebuilding the list.
/// </remarks>
public sealed partial class WorkOrderStatusChip : ObservableObject
{
    private WorkOrderStatusChip(WorkOrderStatus? status)
    {
        Status = status;
    }

    /// <summary>
    /// Status this chip filters on; null is the "all" chip.
    /// </summary>
    public WorkOrderStatus? Status { get; }

    /// <summary>
    /// Builds the seven chips, "all" first, each re-labelled against the current language.
    /// </summary>
    /// <param name="localization">The localization service supplying the labels.</param>
    public static IReadOnlyList<WorkOrderStatusChip> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        WorkOrderStatusChip[] chips =
        [
            new(status: null) { IsSelected = true },
            new(WorkOrderStatus.Draft),
            new(WorkOrderStatus.Sent),
            new(WorkOrderStatus.Received),
            new(WorkOrderStatus.TryIn),
            new(WorkOrderStatus.Placed),
            new(WorkOrderStatus.Cancelled),
        ];

        foreach (WorkOrderStatusChip chip in chips)
        {
            chip.ApplyLabels(localization);
        }

        return chips;
    }

    /// <summary>
    /// Resolves the label against the current culture.
    /// </summary>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        LabelText = Status is { } value
            ? WorkOrderText.FormatStatus(localization, value)
            : localization.GetString("WorkOrders_Filter_AllStatuses");
    }

    /// <summary>
    /// Gets the chip label.
    /// </summary>
    [ObservableProperty]
    public partial string LabelText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether this chip is the active filter.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
