/*
 * Describes one status a work order can be moved to, with a bindable label and a flag that marks
 * the cancelling choice. Create works out a label key once from the current and target status and
 * stores it. ApplyLabels turns that key into text, or formats the target status itself when no key
 * matched.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class WorkOrderTransitionOption : ObservableObject
{
    private readonly string? _labelKey;

    [ObservableProperty]
    private string labelText = string.Empty;

    private WorkOrderTransitionOption(WorkOrderStatus targetStatus, string? labelKey)
    {
        TargetStatus = targetStatus;
        _labelKey = labelKey;
    }

    public WorkOrderStatus TargetStatus { get; }

    public bool IsDestructive => TargetStatus == WorkOrderStatus.Cancelled;

    public static WorkOrderTransitionOption Create(
        LocalizationService localization, WorkOrderStatus currentStatus, WorkOrderStatus targetStatus)
    {
        var option = new WorkOrderTransitionOption(targetStatus, ResolveLabelKey(currentStatus, targetStatus));
        option.ApplyLabels(localization);
        return option;
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        LabelText = _labelKey is null
            ? WorkOrderText.FormatStatus(localization, TargetStatus)
            : localization.GetString(_labelKey);
    }

    /// <summary>
    /// Sent reads as rework when the order comes from TryIn, and as send otherwise. For example,
    /// TryIn to Sent gives WorkOrders_Transition_Rework, and Received to Sent gives
    /// WorkOrders_Transition_Send. Targets outside the five listed statuses get null.
    /// </summary>
    private static string? ResolveLabelKey(WorkOrderStatus currentStatus, WorkOrderStatus targetStatus)
    {
        return targetStatus switch
        {
            WorkOrderStatus.Sent => currentStatus == WorkOrderStatus.TryIn
                ? "WorkOrders_Transition_Rework"
                : "WorkOrders_Transition_Send",
            WorkOrderStatus.Received => "WorkOrders_Transition_Receive",
            WorkOrderStatus.TryIn => "WorkOrders_Transition_TryIn",
            WorkOrderStatus.Placed => "WorkOrders_Transition_Place",
            WorkOrderStatus.Cancelled => "WorkOrders_Transition_Cancel",
            _ => null,
        };
    }
}
