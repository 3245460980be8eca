/*
 * Runs a three-step stock-take wizard (preparation, counting, validation) against the stock API
 * client. OpenAsync resets the screen, loads the last validated date and resumes any draft take.
 * StartAsync creates a take, NextAsync saves counts when leaving counting, and ValidateAsync or
 * AbandonAsync closes the take and raises Completed. Each take returned by the API goes through
 * Apply, which rebuilds the full line list, the filtered view, the differences and the localized
 * texts. API refusals are logged and kept in _refusal so that Receive can translate the message
 * again when the language changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Assistant d'inventaire : préparation, comptage puis validation ou abandon. Le refus d'une
/// opération par l'API est affiché dans la langue courante et consigné au journal.
/// </summary>
public sealed partial class StockTakeWizardViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Steps are numbered 1 to 3; the Next and Previous predicates and the Math.Min and Math.Max
    /// clamps rely on this order.
    /// </summary>
    private const int PreparationStep = 1;
    private const int CountingStep = 2;
    private const int ValidationStep = 3;

    private readonly IStockApiClient _stock;
    private readonly LocalizationService _localization;
    private readonly ILogger<StockTakeWizardViewModel> _logger;

    /// <summary>
    /// Last take applied from the API; it stays null until a take is started or resumed, and while
    /// null the save, validate, abandon and print paths do nothing.
    /// </summary>
    private StockTakeDto? _take;
    /// <summary>
    /// Filled from the last validated take on open, and updated by Apply when the current take
    /// comes back as Validated.
    /// </summary>
    private DateOnly? _lastValidatedDate;
    /// <summary>
    /// Last refusal, cleared at the start of each API operation, so only a still-current error is
    /// translated again on a language change.
    /// </summary>
    private ApiException? _refusal;

    public StockTakeWizardViewModel(
        IStockApiClient stock,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<StockTakeWizardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _stock = stock;
        _localization = localization;
        _logger = logger;
        PrintPreview = printPreview;
        // After registration, Receive runs on each LanguageChangedMessage so the texts and error
        // follow the current language.
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>Déclenché quand l'inventaire se clôture (validé ou abandonné) — la page se ferme.</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Aperçu d'impression de la feuille d'inventaire, par le mécanisme document standard.
    /// Enfant de la page, rendu au-dessus d'elle.
    /// </summary>
    public PrintPreviewViewModel PrintPreview { get; }

    // --- État d'écran ----------------------------------------------------

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>
    /// Changing Step refreshes the three Is*Step flags and re-queries the five listed commands,
    /// whose predicates all read Step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreparationStep))]
    [NotifyPropertyChangedFor(nameof(IsCountingStep))]
    [NotifyPropertyChangedFor(nameof(IsValidationStep))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand))]
    [NotifyCanExecuteChangedFor(nameof(AbandonCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    public partial int Step { get; set; } = PreparationStep;

    public bool IsPreparationStep => Step == PreparationStep;
    public bool IsCountingStep => Step == CountingStep;
    public bool IsValidationStep => Step == ValidationStep;

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// True while a draft take exists; it disables StartCommand through CanStart and lets Next
    /// leave preparation.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    public partial bool HasOpenTake { get; set; }

    public bool CanStart => !HasOpenTake;

    // --- Étape préparation -----------------------------------------------

    [ObservableProperty]
    public partial string LastTakeText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SituationText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Filtered view of _allLines; ApplySearch replaces it with a new collection rather than
    /// editing it.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<StockTakeLineRow> Lines { get; set; } = new();

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CountedText { get; set; } = string.Empty;

    // --- Étape écarts d'inventaire ---------------------------------------

    [ObservableProperty]
    public partial ObservableCollection<StockTakeLineRow> Differences { get; set; } = new();

    [ObservableProperty]
    public partial string SummaryText { get; set; } = string.Empty;

    /// <summary>
    /// Set by Apply to true when no line has a non-zero difference.
    /// </summary>
    [ObservableProperty]
    public partial bool HasNoDifference { get; set; }

    /// <summary>Un inventaire clos n'accepte plus ni saisie, ni correction.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClosed))]
    public partial StockTakeStatus TakeStatus { get; set; } = StockTakeStatus.Draft;

    /// <summary>
    /// Any status other than Draft counts as closed, so only a draft can be validated or abandoned.
    /// </summary>
    public bool IsClosed => TakeStatus != StockTakeStatus.Draft;

    [ObservableProperty]
    public partial string ClosedNoticeText { get; set; } = string.Empty;

    /// <summary>Lignes rechargées de l'API, dont la recherche filtre la vue.</summary>
    private List<StockTakeLineRow> _allLines = new();

    // ------------------------------------------------------------------

    public async Task OpenAsync()
    {
        // All state is cleared before ApplyTexts runs, so the texts show the empty state and no
        // data from a previous session shows through.
        _take = null;
        _refusal = null;
        Step = PreparationStep;
        Notes = string.Empty;
        SearchText = string.Empty;
        ErrorMessage = null;
        _allLines = new List<StockTakeLineRow>();
        Lines = new ObservableCollection<StockTakeLineRow>();
        Differences = new ObservableCollection<StockTakeLineRow>();
        HasOpenTake = false;
        HasNoDifference = false;
        TakeStatus = StockTakeStatus.Draft;
        _lastValidatedDate = null;
        ApplyTexts();
        IsOpen = true;

        IsBusy = true;
        try
        {
            var last = await _stock.GetLastValidatedStockTakeAsync();
            // A null result leaves the date null, and the last-take text then shows the "none"
            // message.
            _lastValidatedDate = last?.TakeDate;
            ApplyLastTakeText();

            var current = await _stock.GetCurrentStockTakeAsync();
            // A draft already on the server is resumed straight at the counting step, skipping
            // preparation.
            if (current is not null)
            {
                HasOpenTake = true;
                Apply(current);
                Step = CountingStep;
            }
        }
        catch (ApiException ex)
        {
            // On failure the wizard stays on preparation with HasOpenTake false, and the localized
            // error is shown.
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Commandes -------------------------------------------------------

    [RelayCommand]
    private void Close()
    {
        // An open print preview is cancelled first, so the child overlay does not outlive the
        // page.
        if (PrintPreview.IsOpen)
        {
            PrintPreview.CancelCommand.Execute(null);
        }

        IsOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            // Blank or whitespace-only notes are sent as null, and other notes are trimmed: "
            // reserve  " becomes "reserve".
            var started = await _stock.StartStockTakeAsync(
                new StartStockTakeRequest(string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()));
            Apply(started);
            HasOpenTake = true;
            Step = CountingStep;
            LogStockTakeStarted(started.Id, started.Lines.Count);
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        // Leaving counting first saves the counts; if the save fails the wizard stays on step 2.
        // From step 1 it moves to 2 without saving, and from 2 after a successful save it moves to
        // Math.Min(3, 3) = 3.
        if (Step == CountingStep && !await SaveCountsAsync())
        {
            return;
        }

        Step = Math.Min(Step + 1, ValidationStep);
    }

    /// <summary>
    /// From preparation, Next needs an open take; on the validation step it is always disabled.
    /// </summary>
    private bool CanGoNext() => Step < ValidationStep && (Step != PreparationStep || HasOpenTake);

    /// <summary>
    /// Only validation goes back to counting: CanGoPrevious needs Step above 2, and Math.Max keeps
    /// the result at 2 or more, so preparation is never reached again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => Step = Math.Max(Step - 1, CountingStep);

    private bool CanGoPrevious() => Step > CountingStep;

    [RelayCommand(CanExecute = nameof(CanValidateMutable))]
    private async Task ValidateAsync()
    {
        // _take is read once into a local variable, and that local's id is used for the call.
        var take = _take;
        if (take is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            var after = await _stock.ValidateStockTakeAsync(take.Id);
            Apply(after);
            // Completed is raised only after the API accepts the validation, so the page closes
            // only on success.
            HasOpenTake = false;
            LogStockTakeValidated(after.Id, after.DifferenceCount);
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validate and Abandon share this predicate: validation step, draft status and a loaded take.
    /// </summary>
    private bool CanValidateMutable() => Step == ValidationStep && !IsClosed && _take is not null;

    [RelayCommand(CanExecute = nameof(CanValidateMutable))]
    private async Task AbandonAsync()
    {
        var take = _take;
        if (take is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            var after = await _stock.CancelStockTakeAsync(take.Id);
            Apply(after);
            HasOpenTake = false;
            // The log uses the id of the take that was sent rather than the returned one.
            LogStockTakeCancelled(take.Id);
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAsync()
    {
        // Opens the standard document preview for the stock-take report; unlike Validate, printing
        // is allowed on a closed take.
        if (_take is { } take)
        {
            await PrintPreview.OpenForEmissionAsync(
                DocumentType.StockTakeReport, take.Id);
        }
    }

    private bool CanPrint() => Step == ValidationStep && _take is not null;

    private async Task<bool> SaveCountsAsync()
    {
        var take = _take;
        if (take is null)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            // Counts are built from _allLines rather than the filtered Lines, so lines hidden by
            // the search are still sent.
            var counts = _allLines.Select(line =>
                new StockTakeCountDto(line.Id, line.CountedQuantity)).ToList();
            var after = await _stock.SaveCountsAsync(
                take.Id, new SaveStockTakeCountsRequest(counts));
            // The server's answer replaces all local rows, so the view is rebuilt from the saved
            // values.
            Apply(after);
            LogCountsSaved(take.Id, counts.Count);
            return true;
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Charge l'inventaire reçu de l'API : lignes à compter, écarts et textes d'écran.
    /// </summary>
    private void Apply(StockTakeDto take)
    {
        // _take is assigned first because ApplySearch and ApplyTexts below read it and _allLines.
        _take = take;
        TakeStatus = take.Status;
        // Each editable row gets ApplyCountedText as its callback so the counted summary can be
        // refreshed from the row.
        _allLines = take.Lines.Select(line => StockTakeLineRow.From(line, ApplyCountedText)).ToList();
        // Reapplies the current search term to the newly built rows.
        ApplySearch();
        if (take.Status == StockTakeStatus.Validated)
        {
            _lastValidatedDate = take.TakeDate;
        }

        var differences = new ObservableCollection<StockTakeLineRow>();
        // Null differences and values within 1e-9 of zero are skipped: -2 is listed, but
        // 0.0000000001 counts as no difference. These rows get no callback.
        foreach (var line in take.Lines.Where(line =>
            line.Difference is { } difference && Math.Abs(difference) > 1e-9))
        {
            differences.Add(StockTakeLineRow.From(line, null));
        }

        Differences = differences;
        HasNoDifference = Differences.Count == 0;
        // Texts are rebuilt last, once the take, lines and last validated date are up to date.
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        ApplyLastTakeText();

        // Without a take, every take-dependent text is emptied; LastTakeText was still refreshed
        // above.
        if (_take is not { } take)
        {
            CountedText = string.Empty;
            SummaryText = string.Empty;
            ClosedNoticeText = string.Empty;
            SituationText = string.Empty;
            return;
        }

        ApplyCountedText();

        SummaryText = _localization.GetFormattedString("Stock_Take_Summary",
            StockText.FormatCount(take.DifferenceCount),
            StockText.FormatAmountDa(_localization, take.DifferenceValueCts));
        // The closed notice appears only for a validated or cancelled take.
        ClosedNoticeText = take.Status switch
        {
            StockTakeStatus.Validated => _localization.GetString("Stock_Take_Validated_Notice"),
            StockTakeStatus.Cancelled => _localization.GetString("Stock_Take_Cancelled_Notice"),
            _ => string.Empty
        };
        // The start-date text appears only while the take is still a draft.
        SituationText = take.Status == StockTakeStatus.Draft
            ? _localization.GetFormattedString("Stock_Take_Started",
                StockText.FormatDate(take.TakeDate))
            : string.Empty;
    }

    /// <summary>
    /// Shows the last validated date when known, otherwise the "none" message.
    /// </summary>
    private void ApplyLastTakeText() => LastTakeText = _lastValidatedDate is { } date
        ? _localization.GetFormattedString("Stock_Take_LastValidated", StockText.FormatDate(date))
        : _localization.GetString("Stock_Take_None");

    private void ApplyCountedText()
    {
        if (_take is null)
        {
            CountedText = string.Empty;
            return;
        }

        // Counts over all lines, not the filtered view: 12 counted rows out of 40 format as the 12
        // and 40 arguments of Stock_Take_Counted.
        var countedCount = _allLines.Count(line => line.IsCounted);
        CountedText = _localization.GetFormattedString("Stock_Take_Counted",
            StockText.FormatCount(countedCount),
            StockText.FormatCount(_allLines.Count));
    }

    private void ApplySearch()
    {
        // An empty or whitespace term shows every line. Otherwise the match is a culture-aware,
        // case-insensitive substring of ItemName: "  vis " matches "Vis M8".
        var term = SearchText.Trim();
        Lines = term.Length == 0
            ? new ObservableCollection<StockTakeLineRow>(_allLines)
            : new ObservableCollection<StockTakeLineRow>(_allLines.Where(line =>
                line.ItemName.Contains(term, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>La recherche filtre la vue des comptages.</summary>
    partial void OnSearchTextChanged(string value) => ApplySearch();

    public void Receive(LanguageChangedMessage message)
    {
        // Texts are rebuilt, and the error is translated again only while a refusal is still kept.
        ApplyTexts();
        if (_refusal is { } refusal)
        {
            ErrorMessage = StockText.ResolveError(_localization, refusal);
        }
    }

    /// <summary>
    /// Source-generated log methods with event IDs 5031 to 5035; refusals are logged with the HTTP
    /// status and the API error code.
    /// </summary>
    [LoggerMessage(EventId = 5031, Level = LogLevel.Warning,
        Message = "Opération d'inventaire refusée : {StatusCode} {ErrorCode}")]
    partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5032, Level = LogLevel.Information,
        Message = "Inventaire {StockTakeId} démarré sur {LineCount} article(s)")]
    partial void LogStockTakeStarted(int stockTakeId, int lineCount);

    [LoggerMessage(EventId = 5033, Level = LogLevel.Information,
        Message = "Inventaire {StockTakeId} : {LineCount} comptage(s) enregistré(s)")]
    partial void LogCountsSaved(int stockTakeId, int lineCount);

    [LoggerMessage(EventId = 5034, Level = LogLevel.Information,
        Message = "Inventaire {StockTakeId} validé : {DifferenceCount} écart(s) régularisé(s)")]
    partial void LogStockTakeValidated(int stockTakeId, int differenceCount);

    /// <summary>
    /// An abandoned take is logged at Warning level, unlike the other outcomes, which are logged at
    /// Information.
    /// </summary>
    [LoggerMessage(EventId = 5035, Level = LogLevel.Warning,
        Message = "Inventaire {StockTakeId} abandonné")]
    partial void LogStockTakeCancelled(int stockTakeId);
}
