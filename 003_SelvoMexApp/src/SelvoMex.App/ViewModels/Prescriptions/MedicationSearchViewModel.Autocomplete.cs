/*
 * Drives a medication autocomplete: each change to SearchText restarts a debounce timer, and its
 * tick runs a catalog search through the prescriptions API client. The hits fill Suggestions, the
 * first one is highlighted and the list opens. Keyboard-style commands move the highlight, and
 * accept or close the list. Choosing a hit, or submitting the typed text, raises an event for the
 * host to handle and then resets or closes the search. Closing always goes through
 * IsSuggestionsOpen, whose change hook clears the highlight and the no-match flag.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Contracts.Prescriptions;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Consultation autocomplete for catalog picking.</summary>
public partial class MedicationSearchViewModel : ObservableObject
{
    /// <summary>
    /// Every text change restarts the timer, so a search runs only after typing has paused this
    /// long.
    /// </summary>
    internal const int SearchDebounceMilliseconds = 300;
    /// <summary>
    /// Applies to the trimmed text: " a " trims to "a", length 1, so no query is sent and the list
    /// closes.
    /// </summary>
    internal const int MinimumQueryLength = 2;

    private readonly IPrescriptionsApiClient _prescriptions;
    private readonly ILogger<MedicationSearchViewModel> _logger;
    private readonly DispatcherTimer _debounceTimer;

    public MedicationSearchViewModel(
        IPrescriptionsApiClient prescriptions,
        ILogger<MedicationSearchViewModel> logger)
    {
        _prescriptions = prescriptions;
        _logger = logger;
        _debounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds)
        };
        _debounceTimer.Tick += OnDebounceTick;
    }

    public ObservableCollection<MedicationSuggestion> Suggestions { get; } = new();

    /// <summary>
    /// Closing the list resets HighlightedSuggestion and HasNoSuggestion in
    /// OnIsSuggestionsOpenChanged, and the close command is enabled only while the list is open.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseSuggestionsCommand))]
    private bool isSuggestionsOpen;

    [ObservableProperty]
    private MedicationSuggestion? highlightedSuggestion;

    /// <summary>
    /// Set only by a completed refresh, so it is true only while the list is open with zero
    /// results.
    /// </summary>
    [ObservableProperty]
    private bool hasNoSuggestion;

    [ObservableProperty]
    private string searchText = string.Empty;

    public bool HasQuery => SearchText.Trim().Length > 0;

    public event EventHandler<MedicationSuggestion>? MedicationChosen;
    public event EventHandler<string>? FreeTextRequested;
    public event EventHandler<string>? CustomMedicationRequested;

    /// <summary>
    /// Other methods call this directly rather than through the command, so it runs whatever the
    /// CanExecute state is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSuggestionsOpen))]
    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        Suggestions.Clear();
    }

    [RelayCommand]
    private void AcceptSearch()
    {
        if (IsSuggestionsOpen && HighlightedSuggestion is not null)
        {
            Choose(HighlightedSuggestion);
        }
    }

    [RelayCommand]
    private void SelectNextSuggestion() => MoveSuggestion(1);

    [RelayCommand]
    private void SelectPreviousSuggestion() => MoveSuggestion(-1);

    [RelayCommand]
    private void Choose(MedicationSuggestion? suggestion)
    {
        // A null argument falls back to the current highlight, and nothing happens when neither is
        // set.
        var chosen = suggestion ?? HighlightedSuggestion;
        if (chosen is null)
        {
            return;
        }

        MedicationChosen?.Invoke(this, chosen);
        // Handlers run before the reset, so SearchText still holds the typed query while they
        // execute.
        Clear();
    }

    [RelayCommand]
    private void AddFreeText()
    {
        var text = SearchText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        FreeTextRequested?.Invoke(this, text);
        Clear();
    }

    [RelayCommand]
    private void AddCustomMedication()
    {
        var name = SearchText.Trim();
        if (name.Length == 0)
        {
            return;
        }

        CustomMedicationRequested?.Invoke(this, name);
        // Unlike AddFreeText, only the list closes and the typed name stays in SearchText.
        CloseSuggestions();
    }

    [RelayCommand]
    private async Task RefreshSuggestionsAsync()
    {
        var query = SearchText.Trim();
        if (query.Length < MinimumQueryLength)
        {
            CloseSuggestions();
            return;
        }

        IReadOnlyList<MedicationDto> items;
        try
        {
            items = await _prescriptions.SearchMedicationsAsync(query);
        }
        catch (ApiException ex)
        {
            LogSearchFailed(ex.StatusCode, ex.ErrorCode);
            CloseSuggestions();
            return;
        }

        // The text may have changed during the await: results for "amo" that arrive after the user
        // typed "amox" are dropped.
        if (!string.Equals(query, SearchText.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        Suggestions.Clear();
        foreach (var medication in items)
        {
            Suggestions.Add(ToSuggestion(medication));
        }

        HasNoSuggestion = Suggestions.Count == 0;
        // Null when the search returned nothing.
        HighlightedSuggestion = Suggestions.FirstOrDefault();
        IsSuggestionsOpen = true;
    }

    /// <summary>Resets the search after a suggestion is taken.</summary>
    public void Clear()
    {
        _debounceTimer.Stop();
        // Setting SearchText runs OnSearchTextChanged, which restarts the timer, so a later tick
        // refreshes with an empty query and only closes the list.
        SearchText = string.Empty;
        CloseSuggestions();
    }

    /// <summary>Runs a search immediately (tests; bypasses the debounce).</summary>
    internal Task SearchNowAsync() => RefreshSuggestionsAsync();

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per pause instead of repeating every interval.
        _debounceTimer.Stop();
        RefreshSuggestionsCommand.Execute(null);
    }

    partial void OnSearchTextChanged(string value)
    {
        // HasQuery is computed from SearchText, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasQuery));
        if (value.Trim().Length < MinimumQueryLength)
        {
            // Below the threshold we never query; close immediately so a
            // stale suggestion list never lingers after a backspace.
            CloseSuggestions();
        }

        // Stop followed by Start restarts the full interval from now.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    partial void OnIsSuggestionsOpenChanged(bool value)
    {
        if (!value)
        {
            HighlightedSuggestion = null;
            HasNoSuggestion = false;
        }
    }

    private void MoveSuggestion(int offset)
    {
        if (!IsSuggestionsOpen || Suggestions.Count == 0)
        {
            return;
        }

        // Starting from -1 when nothing is highlighted makes a move of +1 land on the first item.
        var index = HighlightedSuggestion is null
            ? -1
            : Suggestions.IndexOf(HighlightedSuggestion);
        index += offset;
        // Wraps at both ends: with 3 items, -1 from index 0 gives 2, and +1 from index 2 gives 0.
        if (index < 0)
        {
            index = Suggestions.Count - 1;
        }
        else if (index >= Suggestions.Count)
        {
            index = 0;
        }

        HighlightedSuggestion = Suggestions[index];
    }

    private static MedicationSuggestion ToSuggestion(MedicationDto medication) => new(
        medication.Id,
        medication.CommercialName,
        medication.Inn,
        medication.Form,
        medication.Strength,
        medication.AllergyFamily,
        medication.HasDoseCalculatorRule);

    /// <summary>
    /// Only the status and error codes are logged, not the query text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Recherche de medicament en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogSearchFailed(int statusCode, string errorCode);
}

/// <summary>A medication catalog hit shown in the consultation autocomplete.</summary>
public sealed record MedicationSuggestion(
    int Id,
    string CommercialName,
    string? Inn,
    string Form,
    string? Strength,
    string? AllergyFamily,
    bool HasDoseCalculatorRule)
{
    /// <summary>Label shown in the autocomplete list.</summary>
    public string DisplayLabel => PrescriptionTextFormatter.FormatMedication(
        CommercialName, Strength, Form);
}
