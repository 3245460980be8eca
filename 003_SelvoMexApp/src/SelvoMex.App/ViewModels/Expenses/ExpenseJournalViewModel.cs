/*
 * Runs an expense journal screen. It turns a day, a month or a custom range into inclusive dates.
 * It then fetches categories, journal rows with totals and breakdowns, and pending recurrences
 * from the expenses API, and filters the rows locally by search text. Every reload goes through
 * LoadAsync, which uses an in-flight flag so overlapping requests collapse into one extra pass.
 * Delete and reverse use a two-step confirmation that keeps the pending action and row in fields.
 * Recurring expenses are confirmed with an editable amount, or dismissed for the lifetime of the
 * instance. A language change relabels items in place and then reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Expenses;

/// <summary>Journal des dépenses du labo : la période (jour / mois / intervalle), la liste, les totaux, les catégories et les récurrences en attente (M08).</summary>
public sealed partial class ExpenseJournalViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Module identifiers passed to the session access check: the first must be ReadWrite to enable
    /// writing, and the second must be anything other than None to open linked work orders.
    /// </summary>
    private const string ExpensesModule = "M08";
    private const string WorkOrdersModule = "M09";

    /// <summary>Étiquette de la catégorie de réclassement.</summary>
    private const string ToReclassifyCategoryLabel = "À reclasser";

    /// <summary>L'ordre d'action en attente posé par un pied de carte dans l'encart de confirmation.</summary>
    private enum ConfirmAction
    {
        /// <summary>
        /// None means no confirmation is pending; CloseConfirm resets to it, and ConfirmAsync
        /// treats every value other than Delete as a reversal.
        /// </summary>
        None = 0,
        Delete = 1,
        Reverse = 2,
    }

    private readonly IExpensesApiClient _expenses;
    private readonly IWorkOrderNavigationService _workOrderNavigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<ExpenseJournalViewModel> _logger;

    /// <summary>Vrai si l'opérateur peut consulter la fiche d'une ligne issue du lab (M09).</summary>
    private readonly bool _canReadWorkOrders;

    /// <summary>
    /// Full row set from the last journal fetch; ApplyFilter derives the visible Rows from it, so
    /// searching never calls the API.
    /// </summary>
    private IReadOnlyList<ExpenseRow> _loaded = [];
    /// <summary>
    /// Category id to localized label, rebuilt on every categories load and used to label journal
    /// rows and category breakdown lines.
    /// </summary>
    private IReadOnlyDictionary<int, string> _categoryLabels = new Dictionary<int, string>();

    /// <summary>Libellés français → libellés affichés — rend les lignes des récurrences en attente (c'est sur le libellé français qu'elles reconduisent leur catégorie).</summary>
    private IReadOnlyDictionary<string, string> _categoryLabelsByFrench =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Reminder ids dismissed by the operator. They are kept only in memory and filtered out of
    /// every pending-recurrence reload, so a new instance shows them again.
    /// </summary>
    private readonly HashSet<int> _dismissedReminderIds = new();

    /// <summary>
    /// Null means the "All" chip; the value is sent as the category filter of the journal call, so
    /// the filtering happens on the server.
    /// </summary>
    private int? _selectedCategoryId;
    /// <summary>
    /// Null until the reclassification category is found, first by French label among categories,
    /// otherwise among breakdown groups.
    /// </summary>
    private int? _reclassifyCategoryId;

    /// <summary>
    /// Captured by OpenConfirm, read by ConfirmAsync and ApplyConfirmTexts, and cleared by
    /// CloseConfirm.
    /// </summary>
    private ExpenseRow? _pendingActionRow;
    private ConfirmAction _pendingAction = ConfirmAction.None;
    /// <summary>
    /// Recurrence currently shown in the recurrence dialog; SubmitRecurrenceAsync, CancelRecurrence
    /// and DismissRecurrence read or clear it.
    /// </summary>
    private PendingRecurrenceRow? _recurrenceToConfirm;

    /// <summary>Vrai tant qu'un chargement (initial ou filtré) est en vol — anti-réentrance.</summary>
    private bool _isLoadInFlight;

    /// <summary>Vrai si un filtrage est demandé pendant le chargement en vol — rejoué à la suite.</summary>
    private bool _isLoadQueued;

    /// <summary>
    /// Vrai pendant le pas-période : les changements d'intervalle ne déclenchent pas leur rechargement
    /// (<c>OnRangeFromChanged</c>/<c>OnRangeToChanged</c>) ; le pas-période recharge à la fin du lot.
    /// </summary>
    private bool _isSteppingPeriod;

    /// <summary>
    /// Replaced as a whole collection by ApplyFilter rather than edited item by item.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ExpenseRow> _rows = new();

    /// <summary>
    /// When a row command gets no parameter, it falls back to this selection, so each change
    /// re-evaluates those commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReverseExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenWorkOrderCommand))]
    private ExpenseRow? _selectedRow;

    [ObservableProperty]
    private ObservableCollection<ExpenseCategoryChip> _categories = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ExpenseBreakdownRow> _byCategory = new();

    [ObservableProperty]
    private ObservableCollection<ExpenseBreakdownRow> _bySupplier = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayMode))]
    [NotifyPropertyChangedFor(nameof(IsMonthMode))]
    [NotifyPropertyChangedFor(nameof(IsRangeMode))]
    private ExpensePeriodMode _periodMode = ExpensePeriodMode.Month;

    /// <summary>
    /// Anchors both Day and Month modes; Month mode uses only its year and month.
    /// </summary>
    [ObservableProperty]
    private DateOnly _selectedDate;

    /// <summary>
    /// Used only in Range mode; From may be later than To, and ResolvePeriod swaps them.
    /// </summary>
    [ObservableProperty]
    private DateOnly _rangeFrom;

    [ObservableProperty]
    private DateOnly _rangeTo;

    [ObservableProperty]
    private string _periodText = string.Empty;

    /// <summary>
    /// Copied from the journal response's month-lock flag; nothing in this class uses it to block
    /// commands.
    /// </summary>
    [ObservableProperty]
    private bool _isPeriodLocked;

    [ObservableProperty]
    private string _totalText = string.Empty;

    [ObservableProperty]
    private string _deductibleText = string.Empty;

    [ObservableProperty]
    private string _vatDeductibleText = string.Empty;

    /// <summary>
    /// Server count for the whole period, not derived from the search-filtered rows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasToReclassify))]
    private int _toReclassifyCount;

    [ObservableProperty]
    private string _toReclassifyText = string.Empty;

    /// <summary>
    /// Recomputed from the visible rows on every filter pass.
    /// </summary>
    [ObservableProperty]
    private string _footerText = string.Empty;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private bool _isCategoryFiltered;

    /// <summary>
    /// Set once in the constructor, and through the property, so the dependent commands and menu
    /// flag are notified.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReverseExpenseCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenReferentialsCommand))]
    [NotifyPropertyChangedFor(nameof(IsContextMenuEnabled))]
    private bool _canWrite;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Replaced on reload; removal in place by DismissRecurrence doesn't raise this notification,
    /// so ApplyRecurrencesText raises HasPendingRecurrences itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingRecurrences))]
    private ObservableCollection<PendingRecurrenceRow> _pendingRecurrences = new();

    [ObservableProperty]
    private string _recurrencesText = string.Empty;

    [ObservableProperty]
    private bool _isRecurrenceConfirmOpen;

    [ObservableProperty]
    private string _recurrenceConfirmLabel = string.Empty;

    /// <summary>
    /// An empty or whitespace-only amount disables submitting the recurrence.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitRecurrenceCommand))]
    private string _recurrenceAmountText = string.Empty;

    [ObservableProperty]
    private bool _isConfirmOpen;

    [ObservableProperty]
    private string _confirmTitle = string.Empty;

    [ObservableProperty]
    private string _confirmMessage = string.Empty;

    [ObservableProperty]
    private string _confirmActionText = string.Empty;

    public ExpenseJournalViewModel(
        IExpensesApiClient expenses,
        IWorkOrderNavigationService workOrderNavigation,
        ISessionService session,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<ExpenseJournalViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(workOrderNavigation);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(messenger);

        _expenses = expenses;
        _workOrderNavigation = workOrderNavigation;
        _localization = localization;
        _logger = logger;

        // La date du jour choisie par l'opérateur (ADR-B-016) cadre la période initiale (M08 §12 E2.1).
        var today = clock.Today;
        // Backing fields are set directly, so no change notification or range-reload hook runs
        // during construction.
        _selectedDate = today;
        // The range defaults to the first of the current month through today: today on day 17
        // gives day 1 to day 17.
        _rangeFrom = new DateOnly(today.Year, today.Month, 1);
        _rangeTo = today;

        CanWrite = session.GetAccessLevel(ExpensesModule) == AccessLevel.ReadWrite;
        // Any access level other than None allows opening work orders, independently of write
        // access to expenses.
        _canReadWorkOrders = session.GetAccessLevel(WorkOrdersModule) != AccessLevel.None;

        // Language changes are routed to Receive; the static lambda gets the recipient as a
        // parameter instead of capturing it.
        messenger.Register<ExpenseJournalViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Demandée par l'hôte alentour (i_expenses, ADR-A-003) pour ouvrir le formulaire de dépense : null pour une
    /// nouvelle saisie, l'identifiant de la ligne pour la modifier. Le ViewModel ne pilote pas la fenêtre :
    /// l'hôte le fait.
    /// </summary>
    public event EventHandler<int?>? EditRequested;

    /// <summary>Demandée par l'hôte alentour pour ouvrir la fenêtre des référentiels (ADR-A-003).</summary>
    public event EventHandler? ReferentialsRequested;

    public bool IsDayMode => PeriodMode == ExpensePeriodMode.Day;

    public bool IsMonthMode => PeriodMode == ExpensePeriodMode.Month;

    public bool IsRangeMode => PeriodMode == ExpensePeriodMode.Range;

    /// <summary>Vrai s'il reste des dépenses à réclasser sur la période (raccourci du badge).</summary>
    public bool HasToReclassify => ToReclassifyCount > 0;

    /// <summary>Vrai si la fiche d'une commande est consultable (M09 ≥ READ) : le verbe se met alors en service.</summary>
    public bool CanOpenWorkOrders => _canReadWorkOrders;

    /// <summary>
    /// Vrai si le menu contextuel des dépenses est lisible : il porte le verbe « ouvrir la fiche de commande »,
    /// accessible dès la lecture (M09 — M08 §4.5). L'intégralité des commandes demeure gouvernée par
    /// <see cref="CanWrite"/>.
    /// </summary>
    public bool IsContextMenuEnabled => CanWrite || CanOpenWorkOrders;

    /// <summary>Vrai s'il reste des dépenses récurrentes à confirmer pour cette période.</summary>
    public bool HasPendingRecurrences => PendingRecurrences.Count > 0;

    /// <summary>
    /// Every navigation to the screen runs a full reload.
    /// </summary>
    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task PreviousAsync()
    {
        // Moves the period first, then does a single load; in Range mode the step suppresses the
        // range hooks, so only this load runs.
        StepPeriod(-1);
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextAsync()
    {
        StepPeriod(1);
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowDayAsync() => SwitchModeAsync(ExpensePeriodMode.Day);

    [RelayCommand]
    private Task ShowMonthAsync() => SwitchModeAsync(ExpensePeriodMode.Month);

    [RelayCommand]
    private Task ShowRangeAsync() => SwitchModeAsync(ExpensePeriodMode.Range);

    /// <summary>Pied de carte — replie le filtre catégorie sur la catégorie de réclassement (M08 §4.1.1).</summary>
    [RelayCommand(CanExecute = nameof(CanFilterToReclassify))]
    private Task FilterToReclassifyAsync()
    {
        // If the reclassification id is not among the current chips, nothing happens.
        var chip = Categories.FirstOrDefault(c => c.Id == _reclassifyCategoryId);
        return chip is not null ? SelectCategoryAsync(chip) : Task.CompletedTask;
    }

    /// <summary>Le raccourci sert tant que la catégorie de réclassement est connue et n'est pas déjà le filtre.</summary>
    private bool CanFilterToReclassify() => _reclassifyCategoryId is not null && _selectedCategoryId != _reclassifyCategoryId;

    /// <summary>Puce de la sous-navigation : filtre le journal sur sa catégorie (« Toutes » retire le filtre).</summary>
    [RelayCommand]
    private Task SelectCategoryAsync(ExpenseCategoryChip? chip)
    {
        // A null chip is ignored and the filter is left unchanged.
        if (chip is null)
        {
            return Task.CompletedTask;
        }

        _selectedCategoryId = chip.Id;
        // The "All" chip has a null Id, so selecting it clears the filter.
        IsCategoryFiltered = chip.Id is not null;
        foreach (var item in Categories)
        {
            // Leaves exactly the matching chip marked as selected.
            item.IsSelected = item.Id == _selectedCategoryId;
        }
        // CanFilterToReclassify reads a plain field, so its command must be re-evaluated by hand.
        FilterToReclassifyCommand.NotifyCanExecuteChanged();
        // The category filter is applied by the server, so the journal must be fetched again.
        return LoadAsync();
    }

    /// <summary>
    /// A null id tells the host to open an empty form.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void NewExpense() => EditRequested?.Invoke(this, null);

    [RelayCommand(CanExecute = nameof(CanEditExpense))]
    private void EditExpense(ExpenseRow? row)
    {
        // A row passed from a context menu takes precedence over the grid selection.
        var target = row ?? SelectedRow;
        if (target is not null)
        {
            EditRequested?.Invoke(this, target.Id);
        }
    }

    private bool CanEditExpense(ExpenseRow? row)
    {
        if (!CanWrite)
        {
            return false;
        }

        var target = row ?? SelectedRow;
        // Reversal rows cannot be edited; with no target the command is disabled.
        return target is { IsReversal: false };
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void OpenReferentials() => ReferentialsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Only opens the confirmation dialog; the deletion happens in ConfirmAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteExpense))]
    private void DeleteExpense(ExpenseRow? row) => OpenConfirm(ConfirmAction.Delete, row ?? SelectedRow);

    private bool CanDeleteExpense(ExpenseRow? row)
    {
        if (!CanWrite)
        {
            return false;
        }

        var target = row ?? SelectedRow;
        return target is { CanBeDeleted: true };
    }

    [RelayCommand(CanExecute = nameof(CanReverseExpense))]
    private void ReverseExpense(ExpenseRow? row) => OpenConfirm(ConfirmAction.Reverse, row ?? SelectedRow);

    private bool CanReverseExpense(ExpenseRow? row)
    {
        if (!CanWrite)
        {
            return false;
        }

        var target = row ?? SelectedRow;
        return target is { CanBeReversed: true };
    }

    /// <summary>Sous-menu « Fiche de commande » — M08 §9.8, la navigation ouvre la fiche de la pièce liée.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenWorkOrder))]
    private void OpenWorkOrder(ExpenseRow? row)
    {
        var target = row ?? SelectedRow;
        // Navigation happens only when the row carries a piece reference.
        if (target?.PieceRef is { } reference)
        {
            _workOrderNavigation.ShowWorkOrder(reference);
        }
    }

    private bool CanOpenWorkOrder(ExpenseRow? row)
    {
        // Depends on work-order read access only, not on CanWrite, so read-only operators can
        // still open linked orders.
        if (!_canReadWorkOrders)
        {
            return false;
        }

        var target = row ?? SelectedRow;
        return target is { IsFromLab: true, PieceRef: not null };
    }

    /// <summary>Exécution après confirmation du modal retour/suppression (M08 §12 E2.1).</summary>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // With no pending row, confirming does nothing.
        var target = _pendingActionRow;
        if (target is null)
        {
            return;
        }

        // The action is read before any await, so the call uses the action that was chosen when
        // the dialog opened.
        var action = _pendingAction;
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // Any action other than Delete is sent as a reversal.
            if (action == ConfirmAction.Delete)
            {
                await _expenses.DeleteAsync(target.Id);
            }
            else
            {
                await _expenses.ReverseAsync(target.Id);
            }

            // The dialog closes only after the API call succeeds; on failure it stays open and
            // shows the error.
            CloseConfirm();
            // If a load is already running, this call only queues another pass and returns at
            // once.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            // The localized error stays visible in the still-open dialog.
            ErrorMessage = ExpenseText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelConfirm()
    {
        // The error is cleared as well, so the message does not carry over to the next dialog.
        CloseConfirm();
        ErrorMessage = null;
    }

    [RelayCommand]
    private void ConfirmRecurrence(PendingRecurrenceRow? row)
    {
        // Without a parameter, the first pending recurrence is used.
        var target = row ?? PendingRecurrences.FirstOrDefault();
        if (target is null)
        {
            return;
        }

        _recurrenceToConfirm = target;
        RecurrenceConfirmLabel = target.Label;
        // The amount is prefilled from the reminder, and the operator may edit it before
        // submitting.
        RecurrenceAmountText = ExpenseText.FormatAmount(target.AmountTtcCts);
        ErrorMessage = null;
        IsRecurrenceConfirmOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanSubmitRecurrence))]
    private async Task SubmitRecurrenceAsync()
    {
        var pending = _recurrenceToConfirm;
        if (pending is null)
        {
            return;
        }

        // An unparseable, zero or negative amount is rejected locally with the error for key
        // ERR_M08_01, and the API is not called.
        if (!ExpenseText.TryParseAmountCts(RecurrenceAmountText, out var amountCts) || amountCts <= 0)
        {
            ErrorMessage = _localization.GetErrorMessage("ERR_M08_01");
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // The request carries the amount as entered, which may differ from the reminder's
            // amount.
            await _expenses.ConfirmRecurrenceAsync(new ConfirmRecurrenceRequest(pending.ReminderId, amountCts));
            var reminderId = pending.ReminderId;
            LogRecurrenceConfirmed(reminderId);
            // Closes only on success; an API error leaves the dialog open with its message.
            IsRecurrenceConfirmOpen = false;
            _recurrenceToConfirm = null;
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = ExpenseText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSubmitRecurrence() => !string.IsNullOrWhiteSpace(RecurrenceAmountText);

    [RelayCommand]
    private void CancelRecurrence()
    {
        IsRecurrenceConfirmOpen = false;
        _recurrenceToConfirm = null;
        ErrorMessage = null;
    }

    [RelayCommand]
    private void DismissRecurrence(PendingRecurrenceRow? row)
    {
        var target = row ?? _recurrenceToConfirm;
        if (target is null)
        {
            return;
        }

        // Dismissal never calls the API; remembering the id keeps later reloads from bringing the
        // item back.
        _dismissedReminderIds.Add(target.ReminderId);
        PendingRecurrences.Remove(target);
        // If the dismissed item is the one open in the dialog, the dialog closes too.
        if (ReferenceEquals(target, _recurrenceToConfirm))
        {
            IsRecurrenceConfirmOpen = false;
            _recurrenceToConfirm = null;
        }

        // Removing in place doesn't replace the collection, so the banner text and
        // HasPendingRecurrences are refreshed here.
        ApplyRecurrencesText();
    }

    private async Task LoadAsync()
    {
        // A call that arrives during a load only sets the queue flag, and the running loop does
        // one more full pass. For example, three requests during one load give exactly one extra
        // pass. The returned task finishes at once, without waiting for that data.
        if (_isLoadInFlight)
        {
            _isLoadQueued = true;
            return;
        }

        _isLoadInFlight = true;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            do
            {
                // Reset before fetching, so a request that arrives during this pass triggers
                // another one.
                _isLoadQueued = false;
                // Categories load first because the journal uses _categoryLabels and the
                // recurrences use _categoryLabelsByFrench.
                await LoadCategoriesAsync();
                await LoadJournalAsync();
                await LoadPendingRecurrencesAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // An API failure stops the loop, including any queued pass, and the data shown before
            // stays in place.
            ErrorMessage = ExpenseText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadCategoriesAsync()
    {
        var categories = await _expenses.GetCategoriesAsync(false);

        _categoryLabels = categories.ToDictionary(c => c.Id, c => ExpenseText.FormatCategory(_localization, c));
        // Grouping by French label means duplicate labels don't collide; the first category in
        // each group supplies the displayed label.
        _categoryLabelsByFrench = categories
            .GroupBy(c => c.LabelFr, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => ExpenseText.FormatCategory(_localization, g.First()), StringComparer.Ordinal);

        // Repère de la catégorie de réclassement, retrouvée par son libellé français.
        _reclassifyCategoryId = categories
            .FirstOrDefault(c => string.Equals(c.LabelFr, ToReclassifyCategoryLabel, StringComparison.Ordinal))?.Id;

        // The "All" chip comes first, then one chip per category in API order.
        var chips = new ObservableCollection<ExpenseCategoryChip> { ExpenseCategoryChip.All(_localization) };
        foreach (var category in categories)
        {
            chips.Add(ExpenseCategoryChip.From(_localization, category));
        }

        // Filtre encore valide ? Sinon retour sur Toutes
        if (!chips.Any(chip => chip.Id == _selectedCategoryId))
        {
            // If the filtered category no longer exists, the filter falls back to All, so this
            // pass's journal call runs unfiltered.
            _selectedCategoryId = null;
            IsCategoryFiltered = false;
        }

        foreach (var chip in chips)
        {
            chip.IsSelected = chip.Id == _selectedCategoryId;
        }

        Categories = chips;
        FilterToReclassifyCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadJournalAsync()
    {
        // Inclusive bounds for the current mode, computed at fetch time.
        var (from, to) = ResolvePeriod();
        var response = await _expenses.GetJournalAsync(from, to, _selectedCategoryId);

        // Replaces the full row set that the search filter works on.
        _loaded = response.Rows.Select(row => ExpenseRow.From(_localization, row, _categoryLabels)).ToList();

        TotalText = ExpenseText.FormatAmountDa(_localization, response.TotalTtcCts);
        DeductibleText = ExpenseText.FormatAmountDa(_localization, response.DeductibleCts);
        VatDeductibleText = ExpenseText.FormatAmountDa(_localization, response.VatDeductibleCts);
        ToReclassifyCount = response.ToReclassifyCount;
        ToReclassifyText = ExpenseText.FormatCount(response.ToReclassifyCount);
        IsPeriodLocked = response.IsMonthLocked;

        ByCategory = new ObservableCollection<ExpenseBreakdownRow>(
            response.ByCategory.Select(group => ExpenseBreakdownRow.From(_localization, group, _categoryLabels)));
        BySupplier = new ObservableCollection<ExpenseBreakdownRow>(
            response.BySupplier.Select(group => ExpenseBreakdownRow.From(_localization, group, null)));

        // Repère de la catégorie de réclassement relevé depuis la ventilation (sans appel : M08 §4.1).
        if (_reclassifyCategoryId is null)
        {
            // Fallback when the categories list had no reclassification label: the breakdown
            // groups are matched by their Label, without another API call.
            _reclassifyCategoryId = response.ByCategory
                .FirstOrDefault(g => string.Equals(g.Label, ToReclassifyCategoryLabel, StringComparison.Ordinal))?.Id;
            FilterToReclassifyCommand.NotifyCanExecuteChanged();
        }

        // Refreshed after the fetch, so the header describes the period that was just loaded.
        ApplyPeriodText();
        // Applies the current search term to the new rows and keeps the selection by id where
        // possible.
        ApplyFilter();
    }

    private async Task LoadPendingRecurrencesAsync()
    {
        var pending = await _expenses.GetPendingRecurrencesAsync();
        // Dismissed reminders are excluded here, so they stay hidden across reloads.
        PendingRecurrences = new ObservableCollection<PendingRecurrenceRow>(
            pending
                .Where(reminder => !_dismissedReminderIds.Contains(reminder.ReminderId))
                .Select(reminder => PendingRecurrenceRow.From(_localization, reminder, _categoryLabelsByFrench)));
        ApplyRecurrencesText();
    }

    /// <summary>
    /// Searching only refilters rows already loaded; it never reloads.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnRangeFromChanged(DateOnly value) => ReloadOnRangeEdited(value);

    partial void OnRangeToChanged(DateOnly value) => ReloadOnRangeEdited(value);

    /// <summary>Sélecteurs de l'intervalle : un changement hors pas-période déclenche le rechargement.</summary>
    private void ReloadOnRangeEdited(DateOnly value)
    {
        // Only Range mode reloads; in other modes the dates are just stored until the operator
        // switches to Range.
        if (!_isSteppingPeriod && IsRangeMode)
        {
            // Fire-and-forget: LoadAsync catches API errors itself and shows them through
            // ErrorMessage.
            _ = LoadAsync();
        }
    }

    /// <summary>Application locale du terme sur les lignes déjà chargées — sans appel i_expenses.</summary>
    private void ApplyFilter()
    {
        // The term is trimmed, so a whitespace-only search shows every row.
        var term = SearchText.Trim();
        // The selected id is captured before Rows is replaced, then restored; it becomes null if
        // the search hides that row.
        var selectedId = SelectedRow?.Id;
        var visible = term.Length == 0 ? _loaded : (IReadOnlyList<ExpenseRow>)_loaded.Where(row => row.Matches(term)).ToList();

        Rows = new ObservableCollection<ExpenseRow>(visible);
        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId);
        IsEmpty = Rows.Count == 0;

        ApplyFooter();
    }

    private void ApplyFooter()
    {
        var count = Rows.Count;
        // These totals cover only the visible rows, unlike the header totals from the server. A
        // search that narrows 10 rows to 2 changes the footer but not the header.
        var totalCts = Rows.Sum(row => row.AmountTtcCts);
        // Sums the TTC amount of rows flagged deductible.
        var deductibleCts = Rows.Where(row => row.IsDeductible).Sum(row => row.AmountTtcCts);
        FooterText = _localization.GetFormattedString("Expenses_Footer",
            ExpenseText.FormatCount(count),
            ExpenseText.FormatAmountDa(_localization, totalCts),
            ExpenseText.FormatAmountDa(_localization, deductibleCts));
    }

    private void ApplyPeriodText()
    {
        switch (PeriodMode)
        {
            case ExpensePeriodMode.Day:
                PeriodText = ExpenseText.FormatDate(SelectedDate);
                break;
            case ExpensePeriodMode.Month:
                // Full month name and four-digit year in the current UI culture.
                PeriodText = new DateOnly(SelectedDate.Year, SelectedDate.Month, 1)
                    .ToString("MMMM yyyy", CultureInfo.CurrentCulture);
                break;
            default:
                // Uses ResolvePeriod, so an inverted range is displayed in ascending order.
                var (from, to) = ResolvePeriod();
                PeriodText = $"{_localization.GetString("Expenses_Range_From")} {ExpenseText.FormatDate(from)} "
                    + $"{_localization.GetString("Expenses_Range_To")} {ExpenseText.FormatDate(to)}";
                break;
        }
    }

    private void ApplyRecurrencesText()
    {
        RecurrencesText = PendingRecurrences.Count == 0
            ? string.Empty
            : _localization.GetFormattedString("Expenses_Recurring_BannerDetail",
                ExpenseText.FormatCount(PendingRecurrences.Count));
        OnPropertyChanged(nameof(HasPendingRecurrences));
    }

    private void ApplyConfirmTexts()
    {
        var target = _pendingActionRow;
        if (target is null)
        {
            ConfirmTitle = string.Empty;
            ConfirmMessage = string.Empty;
            ConfirmActionText = string.Empty;
            return;
        }

        var isDelete = _pendingAction == ConfirmAction.Delete;
        ConfirmTitle = _localization.GetString(isDelete
            ? "Expenses_Delete_Title"
            : "Expenses_Reverse_Title");
        ConfirmActionText = _localization.GetString(isDelete
            ? "Expenses_Delete_Confirm"
            : "Expenses_Reverse_Confirm");
        // Delete shows the label and amount. A reversal of a lab row that has a piece reference
        // uses the lab message with that reference; other reversals show only the amount.
        ConfirmMessage = isDelete
            ? _localization.GetFormattedString("Expenses_Delete_Message", target.Label, target.Amount)
            : target.IsFromLab && target.PieceRef is { } pieceRef
                ? _localization.GetFormattedString("Expenses_Reverse_Message_Lab", target.Amount, pieceRef)
                : _localization.GetFormattedString("Expenses_Reverse_Message", target.Amount);
    }

    /// <summary>Borne inclusive courante : jour unique, mois calendaire ou sélecteurs de l'intervalle.</summary>
    private (DateOnly From, DateOnly To) ResolvePeriod()
    {
        switch (PeriodMode)
        {
            case ExpensePeriodMode.Day:
                return (SelectedDate, SelectedDate);
            case ExpensePeriodMode.Month:
                var start = new DateOnly(SelectedDate.Year, SelectedDate.Month, 1);
                // One month after day 1, minus one day, is the last day: 30 for a 30-day month,
                // and 29 for a leap-year February.
                return (start, start.AddMonths(1).AddDays(-1));
            default:
                // Bounds are swapped when the range was entered backwards.
                return RangeFrom <= RangeTo ? (RangeFrom, RangeTo) : (RangeTo, RangeFrom);
        }
    }

    /// <summary>Le pas-période résout la période courante, la déplace et la pose comme nouvelle source de vérité.</summary>
    private void StepPeriod(int direction)
    {
        switch (PeriodMode)
        {
            case ExpensePeriodMode.Day:
                SelectedDate = SelectedDate.AddDays(direction);
                break;
            case ExpensePeriodMode.Month:
                // AddMonths clamps to the end of the target month: stepping from day 31 into a
                // 30-day month gives day 30, and stepping back keeps 30.
                SelectedDate = SelectedDate.AddMonths(direction);
                break;
            default:
                var (from, to) = ResolvePeriod();
                // Inclusive day count: day 1 to day 7 gives span 7, so one step forward becomes
                // day 8 to day 14.
                var span = to.DayNumber - from.DayNumber + 1;
                // Stops both setters below from each starting a load; the caller issues one load
                // afterwards.
                _isSteppingPeriod = true;
                try
                {
                    // The normalized bounds are written back, so an inverted range becomes ordered
                    // after any step.
                    RangeFrom = from.AddDays(direction * span);
                    RangeTo = to.AddDays(direction * span);
                }
                finally
                {
                    // Reset in finally, so an exception while moving the dates cannot leave range
                    // edits muted.
                    _isSteppingPeriod = false;
                }

                break;
        }
    }

    private Task SwitchModeAsync(ExpensePeriodMode mode)
    {
        // Picking the current mode again does not reload.
        if (PeriodMode == mode)
        {
            return Task.CompletedTask;
        }

        // SelectedDate and the range are kept across mode switches, so returning to a mode
        // restores its previous period.
        PeriodMode = mode;
        return LoadAsync();
    }

    private void OpenConfirm(ConfirmAction action, ExpenseRow? row)
    {
        // With no target row, no dialog opens.
        if (row is null)
        {
            return;
        }

        _pendingAction = action;
        _pendingActionRow = row;
        ErrorMessage = null;
        // Texts are composed before the dialog becomes visible.
        ApplyConfirmTexts();
        IsConfirmOpen = true;
    }

    private void CloseConfirm()
    {
        IsConfirmOpen = false;
        _pendingAction = ConfirmAction.None;
        _pendingActionRow = null;
        // With the row cleared, ApplyConfirmTexts empties the texts.
        ApplyConfirmTexts();
    }

    public void Receive(LanguageChangedMessage message)
    {
        // Chips and recurrence rows are relabeled in place; journal rows are rebuilt by the reload
        // below.
        foreach (var chip in Categories)
        {
            chip.ApplyLabels(_localization);
        }

        foreach (var pending in PendingRecurrences)
        {
            pending.ApplyLabels(_localization);
        }

        // Modale ouverte : textes recomposés dans la langue nouvellement active.
        ApplyConfirmTexts();
        // Recomposes the banner count in the new language before the reload finishes.
        ApplyRecurrencesText();

        // Récurrences, référentiels, catégories, ventilation et en-tête viennent du backend localisé.
        _ = LoadAsync();
    }

    /// <summary>
    /// Logs only the HTTP status and API error code of a failed call.
    /// </summary>
    [LoggerMessage(EventId = 4801, Level = LogLevel.Warning,
        Message = "Appel M08 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 4802, Level = LogLevel.Information,
        Message = "Récurrence confirmée : rappel {ReminderId}")]
    private partial void LogRecurrenceConfirmed(int reminderId);
}
