/*
 * Holds the data behind a tooth chart. The small records carry a history line, a tooth-state
 * choice and a proposed-state choice. ToothStateProposalRow pairs one tooth and act with a list of
 * proposal options, and SelectedState always reflects the chosen option's value. ToothViewModel
 * exposes one tooth's FDI number, temporary flag, commands and bindable state and labels.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Controls.Odontogram;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Patients;

public sealed record ToothHistoryItem(string TransitionText, string MetaText);
public sealed record ToothStateOption(ToothState Value, string Label);
/// <summary>
/// Value is nullable, so a proposal option can carry no state at all.
/// </summary>
public sealed record ToothStateProposalOption(ToothState? Value, string Label);

public sealed partial class ToothStateProposalRow : ObservableObject
{
    /// <summary>
    /// The generated setter also raises a change for SelectedState, because that property is
    /// computed from this option and has no notification of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedState))]
    private ToothStateProposalOption selectedStateOption;

    public ToothStateProposalRow(
        int toothNumber,
        string toothText,
        string actText,
        IReadOnlyList<ToothStateProposalOption> stateOptions,
        ToothStateProposalOption selectedStateOption)
    {
        ToothNumber = toothNumber;
        ToothText = toothText;
        ActText = actText;
        StateOptions = stateOptions;
        // Assigning the backing field directly skips the generated setter, so construction raises
        // no property-change events.
        this.selectedStateOption = selectedStateOption;
    }

    public int ToothNumber { get; }

    public string ToothText { get; }

    public string ActText { get; }

    public IReadOnlyList<ToothStateProposalOption> StateOptions { get; }

    /// <summary>
    /// This is null whenever the chosen option's Value is null.
    /// </summary>
    public ToothState? SelectedState => SelectedStateOption.Value;
}

public partial class ToothViewModel : ObservableObject, IToothLayoutItem
{
    /// <summary>
    /// Teeth numbered 51 and up are flagged as temporary. For example, 51 gives IsTemporary true
    /// and 48 gives false.
    /// </summary>
    private const int FirstTemporaryFdiNumber = 51;

    public ToothViewModel(
        int fdiNumber,
        IReadOnlyList<ToothStateOption> stateOptions,
        ICommand selectCommand,
        ICommand? changeStateCommand)
    {
        FdiNumber = fdiNumber;
        IsTemporary = fdiNumber >= FirstTemporaryFdiNumber;
        StateOptions = stateOptions;
        SelectCommand = selectCommand;
        ChangeStateCommand = changeStateCommand;
    }

    /// <summary>
    /// This overload has an empty state-option list and no change-state command, so
    /// ChangeStateCommand stays null.
    /// </summary>
    public ToothViewModel(int fdiNumber, ICommand selectCommand)
        : this(fdiNumber, [], selectCommand, null)
    {
    }

    public int FdiNumber { get; }

    public bool IsTemporary { get; }

    /// <summary>
    /// This is a plain auto-property, so changing it after binding raises no notification, unlike
    /// the generated properties below.
    /// </summary>
    public string? LastActLabel { get; set; }

    public IReadOnlyList<ToothStateOption> StateOptions { get; }

    public ICommand SelectCommand { get; }

    public ICommand? ChangeStateCommand { get; }

    [ObservableProperty]
    private ToothState state = ToothState.Healthy;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isInCurrentMode = true;

    [ObservableProperty]
    private string fdiLabel = string.Empty;

    [ObservableProperty]
    private string stateLabel = string.Empty;

    [ObservableProperty]
    private string lastCareText = string.Empty;
}
