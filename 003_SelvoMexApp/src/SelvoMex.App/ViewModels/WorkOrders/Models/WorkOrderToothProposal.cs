/*
 * Offers the state choices for one tooth as a bindable list with a current selection. Create puts
 * an Unchanged option first, then adds one option per proposed state in the given order. It then
 * selects that first entry and fills every label. ApplyLabels rebuilds the tooth text and each
 * option's label, so it can be run again with a localization service.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class WorkOrderToothProposal : ObservableObject
{
    [ObservableProperty]
    private string toothText = string.Empty;

    [ObservableProperty]
    private WorkOrderToothStateOption selectedOption = null!;

    private WorkOrderToothProposal(int toothNumber) => ToothNumber = toothNumber;

    public int ToothNumber { get; }

    public ObservableCollection<WorkOrderToothStateOption> Options { get; } = new();

    public static WorkOrderToothProposal Create(
        LocalizationService localization, int toothNumber,
        IReadOnlyList<ToothState> proposedStates)
    {
        ArgumentNullException.ThrowIfNull(proposedStates);

        var proposal = new WorkOrderToothProposal(toothNumber);
        proposal.Options.Add(WorkOrderToothStateOption.Unchanged());
        foreach (var state in proposedStates)
        {
            proposal.Options.Add(WorkOrderToothStateOption.For(state));
        }
        // Index 0 is always the Unchanged option, so by default the tooth is left as it is. With
        // an empty proposedStates list, Unchanged is the only option.
        proposal.SelectedOption = proposal.Options[0];
        proposal.ApplyLabels(localization);
        return proposal;
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        ToothText = WorkOrderText.FormatTooth(localization, ToothNumber);
        foreach (var option in Options)
        {
            option.ApplyLabels(localization);
        }
    }
}
