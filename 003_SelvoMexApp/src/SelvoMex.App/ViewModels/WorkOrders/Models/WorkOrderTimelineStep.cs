/*
 * Pairs one work-order status with an optional date and exposes both as bindable text. Create
 * fills the labels right after construction. ApplyLabels can be run again with a localization
 * service to rebuild LabelText and DateText from the readonly status and date.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class WorkOrderTimelineStep : ObservableObject
{
    private readonly WorkOrderStatus _status;
    private readonly DateOnly? _reachedOn;

    [ObservableProperty]
    private string labelText = string.Empty;

    [ObservableProperty]
    private string dateText = string.Empty;

    /// <summary>
    /// Private, so instances come only from Create, which fills both labels before returning.
    /// </summary>
    private WorkOrderTimelineStep(WorkOrderStatus status, DateOnly? reachedOn)
    {
        _status = status;
        _reachedOn = reachedOn;
    }

    public static WorkOrderTimelineStep Create(
        LocalizationService localization, WorkOrderStatus status, DateOnly? reachedOn)
    {
        var step = new WorkOrderTimelineStep(status, reachedOn);
        step.ApplyLabels(localization);
        return step;
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        LabelText = WorkOrderText.FormatStatus(localization, _status);
        DateText = WorkOrderText.FormatDate(localization, _reachedOn);
    }
}
