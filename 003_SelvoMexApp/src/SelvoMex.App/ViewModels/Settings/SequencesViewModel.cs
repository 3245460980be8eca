/*
 * Fetches the practice's numbering sequences from the settings API and exposes them as read-only
 * display rows. LoadAsync maps each returned DTO through ToRow and replaces the whole collection.
 * On an ApiException the previous rows stay in place, the localized message is shown and the error
 * code is logged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Liste en lecture seule des numerotations du cabinet (M17, ECR-M17-05).
/// </summary>
public sealed partial class SequencesViewModel(
    ISettingsApiClient settings,
    LocalizationService localization,
    ILogger<SequencesViewModel> logger) : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<SequenceRow> sequences = [];
    [ObservableProperty] private string? errorText;

    /// <summary>
    /// Changes to this value are not announced automatically, so LoadAsync raises its change itself
    /// after replacing Sequences.
    /// </summary>
    public bool HasNoSequences => Sequences.Count == 0;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // Select is lazy, so ToRow runs when the collection constructor enumerates the result,
            // which is still inside the try.
            var mapped = (await settings.GetSequencesAsync().ConfigureAwait(true)).Select(ToRow);
            Sequences = new ObservableCollection<SequenceRow>(mapped);
            OnPropertyChanged(nameof(HasNoSequences));
        }
        catch (ApiException exception)
        {
            ErrorText = localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A continuous sequence shows a localized word instead of a year. The year uses invariant
    /// digits, while the next number uses the current culture, so it may show group separators. The
    /// label key is built from the code, so code "X" reads "Sequences_Label_X".
    /// </summary>
    private SequenceRow ToRow(SelvoMex.Domain.Contracts.Settings.SequenceDto sequence) =>
        new(
            Code: sequence.Code,
            YearText: sequence.IsContinuous
                ? localization.GetString("Sequences_Continuous")
                : sequence.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
            NextNumberText: sequence.NextNumber.ToString(System.Globalization.CultureInfo.CurrentCulture),
            LabelText: localization.GetString("Sequences_Label_" + sequence.Code));

    [LoggerMessage(EventId = 6683, Level = LogLevel.Warning,
        Message = "Lecture des numerotations refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}

public sealed record SequenceRow(string Code, string YearText, string NextNumberText, string LabelText);
