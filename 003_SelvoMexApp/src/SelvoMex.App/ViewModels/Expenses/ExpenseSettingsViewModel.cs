/*
 * Drives the expenses settings overlay. It loads categories, suppliers and recurring expenses
 * through IExpensesApiClient, copies them into observable row collections and dropdown option
 * lists, and runs the add, edit, activate/deactivate and reorder commands on them. Every write
 * goes through WriteAsync, which wraps RunAsync (busy flag and ApiException capture) and sets
 * _hasChanged, so Cancel raises Completed only after at least one write succeeded. After a write
 * only the affected list is reloaded, and each reload reselects the previous item by id. The error
 * text comes either from the last API refusal or from the last local validation key, and
 * ApplyTexts rebuilds every localized string, including when the language changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Expenses;

/// <summary>
/// Paramètres de l'onglet Dépenses — référentiels M08 : <b>catégories</b> (renommées
/// uniquement par l'Administrateur, EF 29), <b>fournisseurs</b> (avec leur total cumulé), et
/// <b>dépenses récurrentes</b> (le montant y correspond au montant <b>TTC</b>).
/// </summary>
/// <remarks>
/// <para><b>Toujours « Annuler »</b> : le signal <c>Completed</c> n'est levé que si quelque
/// chose a été enregistré — une annulation des paramètres ne relance donc pas le chargement
/// des dépenses.</para>
/// <para><b>Désactiver, jamais supprimer</b> : les dépenses passées gardent le fournisseur ou
/// la catégorie qu'elles citent.</para>
/// </remarks>
public sealed partial class ExpenseSettingsViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Resource keys for local validation messages. The two ERR_ keys are resolved through
    /// GetErrorMessage and the hint key through GetString (see ApplyErrorText).
    /// </summary>
    private const string AmountErrorKey = "ERR_M08_01";
    private const string CategoryErrorKey = "ERR_M08_02";
    private const string DayOfMonthHintKey = "Expenses_Recurring_DayOfMonthHint";
    private const int MinDayOfMonth = 1;
    /// <summary>
    /// The day of month is limited to 1..28 by TryParseDayOfMonth, so every month of the year
    /// contains the chosen day.
    /// </summary>
    private const int MaxDayOfMonth = 28;
    private const int DefaultDayOfMonth = 1;

    /// <summary>
    /// These tags only fill the {Referential} placeholder of the log messages and are never shown
    /// in the UI.
    /// </summary>
    private const string CategoryReferential = "catégorie";
    private const string SupplierReferential = "fournisseur";
    private const string RecurrenceReferential = "récurrence";

    private readonly IExpensesApiClient _expenses;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<ExpenseSettingsViewModel> _logger;

    /// <summary>
    /// Last server snapshots. They are kept so that ResolveCategoryOption and ResolveSupplierOption
    /// can find an inactive item that the active-only option lists leave out.
    /// </summary>
    private IReadOnlyList<ExpenseCategoryDto> _categories = [];
    private IReadOnlyList<SupplierDto> _suppliers = [];
    /// <summary>
    /// Maps a category id to its formatted label. It is rebuilt by LoadCategoriesAsync and Receive,
    /// and passed to each recurring-expense row, so categories must be loaded before recurrences.
    /// </summary>
    private IReadOnlyDictionary<int, string> _categoryLabels = new Dictionary<int, string>();

    /// <summary>
    /// The id of the item open in each editor, or null when the editor is creating a new item. It
    /// selects Update versus Create on save and the Edit versus Add title in ApplyTexts.
    /// </summary>
    private int? _editedCategoryId;
    private int? _editedSupplierId;
    private int? _editedRecurrenceId;

    /// <summary>
    /// The supplier total in cents from the last successful fetch. Null means nothing is displayed,
    /// because ApplyTexts then leaves SupplierTotalText empty.
    /// </summary>
    private long? _supplierTotalCts;

    /// <summary>
    /// Set only by a successful WriteAsync. Cancel reads it and clears it, and OpenAsync resets it.
    /// </summary>
    private bool _hasChanged;
    /// <summary>
    /// At most one of these two is non-null. ApplyApiError, ApplyLocalMessage and ClearError each
    /// set one and clear the other, and ApplyErrorText gives _refusal priority.
    /// </summary>
    private ApiException? _refusal;
    private (string Key, bool FromErrors)? _localMessage;

    public ExpenseSettingsViewModel(
        IExpensesApiClient expenses,
        ISessionService session,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<ExpenseSettingsViewModel> logger)
    {
        // Only these two are checked here because both are used right away: session is
        // dereferenced once and messenger is registered with; the other dependencies are only
        // stored.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(messenger);

        _expenses = expenses;
        _localization = localization;
        _clock = clock;
        _logger = logger;

        // The role is read once, at construction. The result gates every category command except
        // toggling active, and it does not follow a later change of user.
        IsCategoryEditingAllowed = session.CurrentUser?.Role == UserRole.Admin;

        // The static lambda receives the recipient as r, so the registration does not capture
        // this.
        messenger.Register<ExpenseSettingsViewModel, LanguageChangedMessage>(this,
            static (r, m) => r.Receive(m));

        // Setting these properties runs OnSupplierTotalFromChanged/ToChanged, but
        // ReloadTotalOnPeriodEdited returns early because IsOpen is still false, so no API call is
        // made during construction.
        var today = clock.Today;
        SupplierTotalFrom = new DateOnly(today.Year, today.Month, 1);
        SupplierTotalTo = today;

        ApplyTexts();
    }

    #region Overlay de configuration

    /// <summary>L'overlay est-il visible ?</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>Message d'erreur visible, ou <c>null</c>.</summary>
    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// Raised by Cancel only when _hasChanged is true, so listeners reload expenses only after an
    /// actual save.
    /// </summary>
    public event EventHandler? Completed;

    #endregion

    #region Catégories

    /// <summary>Catégories du cabinet — actives et désactivées ensemble, dans leur ordre d'affichage.</summary>
    public ObservableCollection<ExpenseCategoryRow> Categories { get; } = [];

    /// <summary>
    /// Ligne sélectionnée : <b>« Renommer »</b> n'agit que sur cette saisie.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCategoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleCategoryActiveCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveCategoryUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveCategoryDownCommand))]
    public partial ExpenseCategoryRow? SelectedCategory { get; set; }

    /// <summary>
    /// A get-only value used as the CanExecute of AddCategory. It never changes, so that command's
    /// state never needs to be re-notified.
    /// </summary>
    public bool IsCategoryEditingAllowed { get; }

    [ObservableProperty] public partial bool IsCategoryEditorOpen { get; set; }

    [ObservableProperty] public partial string CategoryEditorTitle { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCategoryCommand))]
    public partial string CategoryLabelFr { get; set; } = string.Empty;

    [ObservableProperty] public partial string CategoryLabelAr { get; set; } = string.Empty;

    [ObservableProperty] public partial bool CategoryDeductibleByDefault { get; set; } = true;

    /// <summary>« Non supprimable — renommable. » affiché sur une catégorie standard.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCategoryHint))]
    public partial string CategoryHintText { get; set; } = string.Empty;

    /// <summary>
    /// Lets the view show the hint area only when ApplyTexts has filled it, which happens only for
    /// a selected system category.
    /// </summary>
    public bool HasCategoryHint => CategoryHintText.Length > 0;

    /// <summary>
    /// Recomputes CategoryHintText for the new selection. The NotifyCanExecuteChangedFor attributes
    /// separately refresh the four category commands.
    /// </summary>
    partial void OnSelectedCategoryChanged(ExpenseCategoryRow? value) => ApplyTexts();

    #endregion

    #region Fournisseurs

    /// <summary>Fournisseurs du cabinet — actifs et désactivés ensemble.</summary>
    public ObservableCollection<SupplierRow> Suppliers { get; } = [];

    /// <summary>
    /// Fournisseur sélectionné : pilote <b>Modifier</b>, <b>Activer / Désactiver</b> et le
    /// calcul de son total ci-dessous.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditSupplierCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSupplierActiveCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshSupplierTotalCommand))]
    public partial SupplierRow? SelectedSupplier { get; set; }

    [ObservableProperty] public partial bool IsSupplierEditorOpen { get; set; }

    [ObservableProperty] public partial string SupplierEditorTitle { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSupplierCommand))]
    public partial string SupplierName { get; set; } = string.Empty;

    [ObservableProperty] public partial string SupplierPhone { get; set; } = string.Empty;

    [ObservableProperty] public partial string SupplierAddress { get; set; } = string.Empty;

    [ObservableProperty] public partial string SupplierNotes { get; set; } = string.Empty;

    /// <summary>« Impossible de désactiver un fournisseur utilisé. » lorsque le fournisseur sélectionné est référencé.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSupplierHint))]
    public partial string SupplierHintText { get; set; } = string.Empty;

    public bool HasSupplierHint => SupplierHintText.Length > 0;

    /// <summary>Bornes du cumul affiché — le mois en cours par défaut.</summary>
    [ObservableProperty] public partial DateOnly SupplierTotalFrom { get; set; }

    [ObservableProperty] public partial DateOnly SupplierTotalTo { get; set; }

    /// <summary>« Dépenses du … au … : 12 345,67 DA » — vide tant qu'aucun calcul n'a abouti.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSupplierTotal))]
    public partial string SupplierTotalText { get; set; } = string.Empty;

    public bool HasSupplierTotal => SupplierTotalText.Length > 0;

    partial void OnSelectedSupplierChanged(SupplierRow? value)
    {
        // The previous supplier's total is cleared before the new fetch starts, so it is never
        // shown beside the new selection while the call is pending.
        _supplierTotalCts = null;
        ApplyTexts();
        // Not awaited because a property callback is synchronous. RefreshSupplierTotalAsync
        // handles ApiException itself and updates the texts when it finishes.
        _ = RefreshSupplierTotalAsync();
    }

    /// <summary>
    /// Both bounds share one handler, so editing either date recomputes the total for the selected
    /// supplier while the overlay is open.
    /// </summary>
    partial void OnSupplierTotalFromChanged(DateOnly value) => ReloadTotalOnPeriodEdited(value);

    partial void OnSupplierTotalToChanged(DateOnly value) => ReloadTotalOnPeriodEdited(value);

    #endregion

    #region Dépenses récurrentes

    /// <summary>Dépenses récurrentes — actives et désactivées ensemble.</summary>
    public ObservableCollection<RecurringExpenseRow> Recurrences { get; } = [];

    /// <summary>Vrai lorsqu'aucune récurrente n'est encore prévue — affiche l'encart centré.</summary>
    public bool IsRecurrencesEmpty => Recurrences.Count == 0;

    /// <summary>
    /// Récurrente sélectionnée : <b>Modifier</b> et <b>Activer / Désactiver</b> n'aboutissent
    /// que si une ligne est choisie (F-M08-26).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditRecurrenceCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleRecurrenceActiveCommand))]
    public partial RecurringExpenseRow? SelectedRecurrence { get; set; }

    [ObservableProperty] public partial bool IsRecurrenceEditorOpen { get; set; }

    [ObservableProperty] public partial string RecurrenceEditorTitle { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecurrenceCommand))]
    public partial string RecurrenceLabel { get; set; } = string.Empty;

    /// <summary>Montant <b>TTC</b> en DA, format DZ — lu tel quel par <see cref="ExpenseText.TryParseAmountCts"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecurrenceCommand))]
    public partial string RecurrenceAmount { get; set; } = string.Empty;

    /// <summary>Catégorie requise. Pilotée par <see cref="CategoryOptions"/>.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecurrenceCommand))]
    public partial ExpenseCategoryOption? RecurrenceCategory { get; set; }

    /// <summary>Fournisseur optionnel — <c>null</c> = « Aucun ». Piloté par <see cref="SupplierOptions"/>.</summary>
    [ObservableProperty] public partial SupplierDto? RecurrenceSupplier { get; set; }

    /// <summary>Jour du mois, 1..28 (D-M08-03).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveRecurrenceCommand))]
    public partial string RecurrenceDayOfMonth { get; set; } = string.Empty;

    /// <summary>« Jour du mois : nombre de 1 à 28. »</summary>
    [ObservableProperty] public partial string DayOfMonthHintText { get; set; } = string.Empty;

    /// <summary>Catégories proposées par la liste déroulante de la récurrente (actives uniquement).</summary>
    public ObservableCollection<ExpenseCategoryOption> CategoryOptions { get; } = [];

    /// <summary>Fournisseurs proposés par la liste déroulante de la récurrente (actifs seulement).</summary>
    public ObservableCollection<SupplierDto> SupplierOptions { get; } = [];

    #endregion

    /// <summary>Charge les trois référentiels et ouvre l'overlay.</summary>
    public async Task OpenAsync()
    {
        // Resets the session state before showing the overlay: no pending change, no stale total,
        // no editor left open and no old error.
        _hasChanged = false;
        _supplierTotalCts = null;
        CloseEditors();
        ClearError();

        var today = _clock.Today;
        // The period restarts each time at the first of the current month through today. For
        // example, with today on the 17th it covers the 1st to the 17th. IsOpen is still false
        // here, so changing the dates does not fetch a total.
        SupplierTotalFrom = new DateOnly(today.Year, today.Month, 1);
        SupplierTotalTo = today;

        // Clearing the selections runs their change callbacks. A supplier callback with no
        // supplier only empties the total, without an API call.
        SelectedCategory = null;
        SelectedSupplier = null;
        SelectedRecurrence = null;

        ApplyTexts();
        IsOpen = true;

        // Loading starts after IsOpen is set, so the overlay is visible while busy. If a load is
        // refused, the error appears in the overlay and the lists loaded so far stay.
        await RunAsync(LoadAllAsync);
    }

    /// <summary>
    /// <b>« Annuler »</b> — ferme les paramètres. Le signal <see cref="Completed"/> n'est levé
    /// que si quelque chose a été enregistré.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        CloseEditors();
        ClearError();

        // When nothing was written, closing stays silent and the expenses list is not reloaded.
        if (!_hasChanged)
        {
            return;
        }

        // The flag is reset before Completed is raised, so a second Cancel without a new write
        // does not raise the event again.
        _hasChanged = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    #region Commandes — catégories

    [RelayCommand(CanExecute = nameof(IsCategoryEditingAllowed))]
    private void AddCategory()
    {
        // A null id makes SaveCategoryAsync call CreateCategoryAsync and makes ApplyTexts choose
        // the Add title. New categories default to deductible.
        _editedCategoryId = null;
        CategoryLabelFr = string.Empty;
        CategoryLabelAr = string.Empty;
        CategoryDeductibleByDefault = true;

        ClearError();
        ApplyTexts();
        IsCategoryEditorOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanEditCategory))]
    private void EditCategory(ExpenseCategoryRow? row)
    {
        // The command parameter (a row clicked in the list) wins over the selection; with neither,
        // nothing happens.
        var category = row ?? SelectedCategory;

        if (category is null)
        {
            return;
        }

        _editedCategoryId = category.Id;
        CategoryLabelFr = category.LabelFr;
        CategoryLabelAr = category.LabelAr;
        CategoryDeductibleByDefault = category.IsDeductibleByDefault;

        ClearError();
        ApplyTexts();
        IsCategoryEditorOpen = true;
    }

    private bool CanEditCategory(ExpenseCategoryRow? row)
    {
        if (!IsCategoryEditingAllowed)
        {
            return false;
        }

        // Both admin rights and the row's own CanBeRenamed flag are required. The same
        // parameter-or-selection rule as the command applies.
        var category = row ?? SelectedCategory;
        return category is not null && category.CanBeRenamed;
    }

    [RelayCommand(CanExecute = nameof(CanSaveCategory))]
    private async Task SaveCategoryAsync()
    {
        // An empty or blank LabelAr falls back to the trimmed LabelFr, so the request always
        // carries two labels. For example, LabelFr " Loyer " with LabelAr blank sends "Loyer"
        // twice.
        var request = new SaveExpenseCategoryRequest(
            CategoryLabelFr.Trim(),
            string.IsNullOrWhiteSpace(CategoryLabelAr) ? CategoryLabelFr.Trim() : CategoryLabelAr.Trim(),
            CategoryDeductibleByDefault);

        // The id is copied before the await. CancelCategoryEdit or CloseEditors may clear
        // _editedCategoryId while the call runs, and the lambda must still target the item being
        // edited.
        var categoryId = _editedCategoryId;

        if (!await WriteAsync(() => categoryId is { } id
                ? _expenses.UpdateCategoryAsync(id, request)
                : _expenses.CreateCategoryAsync(request)))
        {
            return;
        }

        LogReferentialSaved(CategoryReferential, request.LabelFr);

        // The editor stays open when the write fails, so the user keeps the input and sees the
        // error.
        IsCategoryEditorOpen = false;

        // Only the categories are reloaded. Recurrence rows keep the category labels they already
        // hold until recurrences are reloaded or the language changes.
        await RunAsync(LoadCategoriesAsync);
    }

    /// <summary>
    /// Requires admin rights and a non-blank LabelFr; LabelAr is optional because of the fallback
    /// in SaveCategoryAsync.
    /// </summary>
    private bool CanSaveCategory() => IsCategoryEditingAllowed && !string.IsNullOrWhiteSpace(CategoryLabelFr);

    [RelayCommand]
    private void CancelCategoryEdit()
    {
        IsCategoryEditorOpen = false;
        // Clearing the id makes the next ApplyTexts show the Add title and leaves no stale edit
        // target.
        _editedCategoryId = null;

        ClearError();
        ApplyTexts();
    }

    [RelayCommand(CanExecute = nameof(CanToggleCategoryActive))]
    private async Task ToggleCategoryActiveAsync(ExpenseCategoryRow? row)
    {
        var category = row ?? SelectedCategory;
        if (category is null)
        {
            return;
        }

        var categoryId = category.Id;
        // The requested state is the opposite of the row's current state. For example, an active
        // row sends false. The server list reloaded afterwards becomes the displayed truth.
        var isActive = !category.IsActive;

        if (!await WriteAsync(() => _expenses.SetCategoryActiveAsync(categoryId, isActive)))
        {
            return;
        }

        LogActiveToggled(CategoryReferential, categoryId, isActive);

        await RunAsync(LoadCategoriesAsync);
    }

    private bool CanToggleCategoryActive(ExpenseCategoryRow? row)
    {
        var category = row ?? SelectedCategory;
        // This checks only the row's own CanToggleActive flag, with the same
        // parameter-or-selection rule as the other category commands.
        return category is not null && category.CanToggleActive;
    }

    /// <summary>
    /// « Monter » — déplace la catégorie d'une ligne dans les listes déroulantes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveCategory))]
    private Task MoveCategoryUpAsync(ExpenseCategoryRow? row) => MoveCategoryAsync(row, moveUp: true);

    [RelayCommand(CanExecute = nameof(CanMoveCategory))]
    private Task MoveCategoryDownAsync(ExpenseCategoryRow? row) => MoveCategoryAsync(row, moveUp: false);

    /// <summary>
    /// Moving needs only admin rights and a target row. Whether the row can move further is left to
    /// the server; a refusal shows up as an API error.
    /// </summary>
    private bool CanMoveCategory(ExpenseCategoryRow? row)
        => IsCategoryEditingAllowed && (row ?? SelectedCategory) is not null;

    private async Task MoveCategoryAsync(ExpenseCategoryRow? row, bool moveUp)
    {
        var category = row ?? SelectedCategory;

        if (category is null)
        {
            return;
        }

        var categoryId = category.Id;

        // The server does the reordering. The client sends only the id and the direction, then
        // reloads the list to get the new order.
        if (!await WriteAsync(() => _expenses.MoveCategoryAsync(categoryId, moveUp)))
        {
            return;
        }

        LogCategoryMoved(categoryId, moveUp);

        await RunAsync(LoadCategoriesAsync);

        // La sélection suit la catégorie déplacée, pour enchaîner les « Monter » / « Descendre ».
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == categoryId);
    }

    #endregion

    #region Commandes — fournisseurs

    [RelayCommand]
    private void AddSupplier()
    {
        // Blank fields with a null id set up a creation. SaveSupplierAsync turns blank optional
        // fields back into nulls through OrNull.
        _editedSupplierId = null;
        SupplierName = string.Empty;
        SupplierPhone = string.Empty;
        SupplierAddress = string.Empty;
        SupplierNotes = string.Empty;

        ClearError();
        ApplyTexts();
        IsSupplierEditorOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanEditSupplier))]
    private void EditSupplier(SupplierRow? row)
    {
        var supplier = row ?? SelectedSupplier;

        if (supplier is null)
        {
            return;
        }

        _editedSupplierId = supplier.Id;
        SupplierName = supplier.Name;
        // Null optional fields become empty strings so the text bindings never receive null.
        SupplierPhone = supplier.Phone ?? string.Empty;
        SupplierAddress = supplier.Address ?? string.Empty;
        SupplierNotes = supplier.Notes ?? string.Empty;

        ClearError();
        ApplyTexts();
        IsSupplierEditorOpen = true;
    }

    private bool CanEditSupplier(SupplierRow? row) => (row ?? SelectedSupplier) is not null;

    [RelayCommand(CanExecute = nameof(CanSaveSupplier))]
    private async Task SaveSupplierAsync()
    {
        // The name is trimmed. Phone, address and notes become null when blank, otherwise they are
        // trimmed. For example, "  " is sent as null and " 0550 " as "0550".
        var request = new SaveSupplierRequest(
            SupplierName.Trim(),
            OrNull(SupplierPhone),
            OrNull(SupplierAddress),
            OrNull(SupplierNotes));

        // Copied before the await for the same reason as categoryId in SaveCategoryAsync: the
        // editor state can be reset while the call is pending.
        var supplierId = _editedSupplierId;

        if (!await WriteAsync(() => supplierId is { } id
                ? _expenses.UpdateSupplierAsync(id, request)
                : _expenses.CreateSupplierAsync(request)))
        {
            return;
        }

        LogReferentialSaved(SupplierReferential, request.Name);

        IsSupplierEditorOpen = false;

        await RunAsync(LoadSuppliersAsync);
    }

    /// <summary>
    /// Only the name is required; the other fields may stay empty.
    /// </summary>
    private bool CanSaveSupplier() => !string.IsNullOrWhiteSpace(SupplierName);

    [RelayCommand]
    private void CancelSupplierEdit()
    {
        IsSupplierEditorOpen = false;
        _editedSupplierId = null;

        ClearError();
        ApplyTexts();
    }

    [RelayCommand(CanExecute = nameof(CanToggleSupplierActive))]
    private async Task ToggleSupplierActiveAsync(SupplierRow? row)
    {
        var supplier = row ?? SelectedSupplier;
        if (supplier is null)
        {
            return;
        }

        var supplierId = supplier.Id;
        // Same inversion as for categories. Unlike categories, the command does not check the
        // row's usage here; a refusal comes back as an API error.
        var isActive = !supplier.IsActive;

        if (!await WriteAsync(() => _expenses.SetSupplierActiveAsync(supplierId, isActive)))
        {
            return;
        }

        LogActiveToggled(SupplierReferential, supplierId, isActive);

        await RunAsync(LoadSuppliersAsync);
    }

    private bool CanToggleSupplierActive(SupplierRow? row) => (row ?? SelectedSupplier) is not null;

    [RelayCommand(CanExecute = nameof(CanRefreshSupplierTotal))]
    private async Task RefreshSupplierTotalAsync()
    {
        // Reads the selection when the method runs. With no supplier it clears the total and skips
        // the call.
        var supplier = SelectedSupplier;

        if (supplier is null)
        {
            _supplierTotalCts = null;
            ApplyTexts();
            return;
        }

        // The bounds may be given in either order; ResolveTotalPeriod puts them in order without
        // changing the two date properties.
        var (from, to) = ResolveTotalPeriod();

        // RunAsync is not used here, so fetching a total neither sets IsBusy nor clears an error
        // already on screen. Only an ApiException is caught; it clears the total and shows the
        // refusal.
        try
        {
            _supplierTotalCts = await _expenses.GetSupplierTotalAsync(supplier.Id, from, to);
        }
        catch (ApiException exception)
        {
            _supplierTotalCts = null;
            ApplyApiError(exception);
        }

        // Runs after both success and refusal, so SupplierTotalText matches _supplierTotalCts.
        ApplyTexts();
    }

    private bool CanRefreshSupplierTotal() => SelectedSupplier is not null;

    #endregion

    #region Commandes — dépenses récurrentes

    [RelayCommand]
    private void AddRecurrence()
    {
        _editedRecurrenceId = null;

        RecurrenceLabel = string.Empty;
        RecurrenceAmount = string.Empty;
        // Defaults to the first active category, or null when none is active, which keeps Save
        // disabled through CanSaveRecurrence.
        RecurrenceCategory = CategoryOptions.FirstOrDefault();
        RecurrenceSupplier = null;
        // Written with the current culture, the same culture TryParseDayOfMonth parses with, so
        // the default reads back as 1.
        RecurrenceDayOfMonth = DefaultDayOfMonth.ToString(CultureInfo.CurrentCulture);

        ClearError();
        ApplyTexts();
        IsRecurrenceEditorOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanEditRecurrence))]
    private void EditRecurrence(RecurringExpenseRow? row)
    {
        var recurrence = row ?? SelectedRecurrence;

        if (recurrence is null)
        {
            return;
        }

        _editedRecurrenceId = recurrence.Id;

        RecurrenceLabel = recurrence.Label;
        // The stored cents are shown in the DA input format that TryParseAmountCts reads back on
        // save.
        RecurrenceAmount = ExpenseText.FormatAmount(recurrence.AmountTtcCts);
        // Both helpers may add the recurrence's inactive or missing category or supplier to the
        // option lists, so the dropdowns can show the value already saved.
        RecurrenceCategory = ResolveCategoryOption(recurrence);
        RecurrenceSupplier = ResolveSupplierOption(recurrence);
        RecurrenceDayOfMonth = recurrence.DayOfMonth.ToString(CultureInfo.CurrentCulture);

        ClearError();
        ApplyTexts();
        IsRecurrenceEditorOpen = true;
    }

    private bool CanEditRecurrence(RecurringExpenseRow? row) => (row ?? SelectedRecurrence) is not null;

    [RelayCommand(CanExecute = nameof(CanSaveRecurrence))]
    private async Task SaveRecurrenceAsync()
    {
        // DA → centimes (RG-20) *avant* l'envoi : 1,00 DA = 100 ; un montant nul ou négatif est refusé.
        if (!ExpenseText.TryParseAmountCts(RecurrenceAmount, out var amountCts) || amountCts <= 0)
        {
            ApplyLocalMessage(AmountErrorKey, fromErrors: true);
            return;
        }

        // Saisie vide ou hors de 1..28 : refus, sans appel.
        if (!TryParseDayOfMonth(RecurrenceDayOfMonth, out var dayOfMonth))
        {
            // This key is a plain hint string and not an error code, so it is resolved with
            // GetString (fromErrors false).
            ApplyLocalMessage(DayOfMonthHintKey, fromErrors: false);
            return;
        }

        // CanSaveRecurrence already requires a category. This pattern also gives a non-null local
        // for building the request.
        if (RecurrenceCategory is not { } category)
        {
            ApplyLocalMessage(CategoryErrorKey, fromErrors: true);
            return;
        }

        // The trimmed label is used both in the request and in the log message, so both show the
        // same text.
        var label = RecurrenceLabel.Trim();

        // Worked example: amount "1 500,50", day "5", and a category and supplier chosen give a
        // request with 150050 cents, the category id, the supplier id and day 5. With no supplier,
        // the supplier id is null.
        var request = new SaveRecurringExpenseRequest(
            label,
            amountCts,
            category.Id,
            RecurrenceSupplier?.Id,
            dayOfMonth);

        var recurrenceId = _editedRecurrenceId;

        if (!await WriteAsync(() => recurrenceId is { } id
                ? _expenses.UpdateRecurrenceAsync(id, request)
                : _expenses.CreateRecurrenceAsync(request)))
        {
            return;
        }

        LogReferentialSaved(RecurrenceReferential, label);

        IsRecurrenceEditorOpen = false;

        // Recurrences alone are reloaded. The category labels they use come from _categoryLabels
        // as last rebuilt.
        await RunAsync(LoadRecurrencesAsync);
    }

    /// <summary>
    /// Checks only that the fields are filled in. The amount value, the 1..28 range and positivity
    /// are checked on save, so invalid input shows a message instead of a disabled button.
    /// </summary>
    private bool CanSaveRecurrence() =>
        !string.IsNullOrWhiteSpace(RecurrenceLabel)
        && !string.IsNullOrWhiteSpace(RecurrenceAmount)
        && !string.IsNullOrWhiteSpace(RecurrenceDayOfMonth)
        && RecurrenceCategory is not null;

    [RelayCommand]
    private void CancelRecurrenceEdit()
    {
        IsRecurrenceEditorOpen = false;
        _editedRecurrenceId = null;

        ClearError();
        ApplyTexts();
    }

    [RelayCommand(CanExecute = nameof(CanToggleRecurrenceActive))]
    private async Task ToggleRecurrenceActiveAsync(RecurringExpenseRow? row)
    {
        var recurrence = row ?? SelectedRecurrence;
        if (recurrence is null)
        {
            return;
        }

        var recurrenceId = recurrence.Id;
        // Same inversion pattern as categories and suppliers: the row's current IsActive flag,
        // negated, is sent and the list is then reloaded.
        var isActive = !recurrence.IsActive;

        if (!await WriteAsync(() => _expenses.SetRecurrenceActiveAsync(recurrenceId, isActive)))
        {
            return;
        }

        LogActiveToggled(RecurrenceReferential, recurrenceId, isActive);

        await RunAsync(LoadRecurrencesAsync);
    }

    private bool CanToggleRecurrenceActive(RecurringExpenseRow? row) => (row ?? SelectedRecurrence) is not null;

    #endregion

    #region Chargement et pilotage

    /// <summary>
    /// The order is required: LoadCategoriesAsync rebuilds _categoryLabels, which
    /// LoadRecurrencesAsync passes to each row. Each step awaits the previous one, so a refusal
    /// stops the remaining loads.
    /// </summary>
    private async Task LoadAllAsync()
    {
        await LoadCategoriesAsync();
        await LoadSuppliersAsync();
        await LoadRecurrencesAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        // Inactive categories are requested as well, because the management list shows both states
        // while the options keep only active ones.
        var categories = await _expenses.GetCategoriesAsync(includeInactive: true);
        _categories = categories;

        RebuildCategoryLabels();

        // The selected id is taken before the list is cleared, because clearing leaves the old row
        // object outside the collection.
        var selectedId = SelectedCategory?.Id;

        Categories.Clear();
        foreach (var category in _categories)
        {
            Categories.Add(ExpenseCategoryRow.From(_localization, category));
        }

        // Reselects the row with the same id. If the id is gone, or nothing was selected, the
        // selection becomes null and the category commands are disabled.
        SelectedCategory = Categories.FirstOrDefault(row => row.Id == selectedId);

        // Les catégories actives — et elles seules — peuvent recevoir une dépense.
        CategoryOptions.Clear();

        foreach (var category in _categories.Where(category => category.IsActive))
        {
            CategoryOptions.Add(ExpenseCategoryOption.From(_localization, category));
        }
    }

    private async Task LoadSuppliersAsync()
    {
        var suppliers = await _expenses.GetSuppliersAsync(includeInactive: true);
        _suppliers = suppliers;

        var selectedId = SelectedSupplier?.Id;

        Suppliers.Clear();
        foreach (var supplier in _suppliers)
        {
            Suppliers.Add(SupplierRow.From(_localization, supplier));
        }

        // Setting the selection to a different row instance starts a total refresh through
        // OnSelectedSupplierChanged, so the total is recomputed after each supplier reload.
        SelectedSupplier = Suppliers.FirstOrDefault(row => row.Id == selectedId);

        // Les fournisseurs actifs — et eux seuls — peuvent recevoir une dépense.
        SupplierOptions.Clear();

        foreach (var supplier in _suppliers.Where(supplier => supplier.IsActive))
        {
            SupplierOptions.Add(supplier);
        }
    }

    private async Task LoadRecurrencesAsync()
    {
        var recurrences = await _expenses.GetRecurrencesAsync(includeInactive: true);

        var selectedId = SelectedRecurrence?.Id;

        Recurrences.Clear();
        foreach (var recurrence in recurrences)
        {
            // Each row takes its category text from _categoryLabels, so the row text depends on
            // the last category load.
            Recurrences.Add(RecurringExpenseRow.From(_localization, recurrence, _categoryLabels));
        }

        SelectedRecurrence = Recurrences.FirstOrDefault(row => row.Id == selectedId);

        // Raised after every refill because Count changes do not notify this computed property.
        OnPropertyChanged(nameof(IsRecurrencesEmpty));
    }

    /// <summary>
    /// Libellés des catégories, clé <c>CategoryId</c> — affichés dans chaque ligne de récurrente.
    /// </summary>
    private void RebuildCategoryLabels()
    {
        // ToDictionary throws if the server returns the same category id twice; otherwise each id
        // maps to one formatted label.
        _categoryLabels = _categories.ToDictionary(
            category => category.Id,
            category => ExpenseText.FormatCategory(_localization, category));
    }

    /// <summary>La catégorie de la récurrente, retirée (encore nommée côté serveur) au besoin.</summary>
    private ExpenseCategoryOption ResolveCategoryOption(RecurringExpenseRow row)
    {
        // An active category already in the options is reused so the dropdown selects that
        // existing instance.
        var active = CategoryOptions.FirstOrDefault(option => option.Id == row.CategoryId);

        if (active is not null)
        {
            return active;
        }

        // An inactive category still in the snapshot is formatted normally. If the id is absent
        // from the server list, a Retired option built from the row's own id and text stands in
        // for it.
        var category = _categories.FirstOrDefault(category => category.Id == row.CategoryId);

        var option = category is not null
            ? ExpenseCategoryOption.From(_localization, category)
            : ExpenseCategoryOption.Retired(row.CategoryId, row.CategoryText);

        // The option is added so the dropdown can show it; it stays until LoadCategoriesAsync
        // clears the options.
        CategoryOptions.Add(option);

        return option;
    }

    /// <summary>
    /// Le fournisseur de la récurrente, désactivé ou introuvable au besoin pour que la liste
    /// déroulante puisse l'afficher ; <c>null</c> s'il n'en a pas.
    /// </summary>
    private SupplierDto? ResolveSupplierOption(RecurringExpenseRow row)
    {
        // A recurrence without a supplier maps to null, which the dropdown shows as none.
        if (row.SupplierId is not { } supplierId)
        {
            return null;
        }

        var active = SupplierOptions.FirstOrDefault(supplier => supplier.Id == supplierId);

        if (active is not null)
        {
            return active;
        }

        // The order is: an inactive supplier from the last snapshot, otherwise a placeholder built
        // from the row's supplier id and name, with an empty name if the row has none.
        var supplier = _suppliers.FirstOrDefault(supplier => supplier.Id == supplierId)
                       ?? new SupplierDto(supplierId, row.SupplierName ?? string.Empty, null, null, null, false, 0);

        SupplierOptions.Add(supplier);

        return supplier;
    }

    /// <summary>
    /// The shared wrapper for loads and writes. It clears the error, holds IsBusy for the whole
    /// call, turns an ApiException into the displayed error and returns false. Other exceptions
    /// propagate, and IsBusy is still reset in finally.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> operation)
    {
        ClearError();
        IsBusy = true;

        try
        {
            await operation();
            return true;
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Exécute une écriture et note le signal <c>Completed</c> si elle aboutit.</summary>
    private async Task<bool> WriteAsync(Func<Task> write)
    {
        // A refused write returns false before _hasChanged is set, so a failure alone never makes
        // Cancel raise Completed.
        if (!await RunAsync(write))
        {
            return false;
        }

        _hasChanged = true;
        return true;
    }

    private void ReloadTotalOnPeriodEdited(DateOnly value)
    {
        // Skips the fetch while the overlay is closed, which covers the date resets done in the
        // constructor and in OpenAsync.
        if (!IsOpen)
        {
            return;
        }

        _ = RefreshSupplierTotalAsync();
    }

    /// <summary>
    /// Bornes appliquées au calcul : un intervalle retourné est remis dans l'ordre au moment
    /// de l'envoi, sans toucher la saisie de l'utilisateur.
    /// </summary>
    private (DateOnly From, DateOnly To) ResolveTotalPeriod() =>
        SupplierTotalFrom <= SupplierTotalTo
            ? (SupplierTotalFrom, SupplierTotalTo)
            : (SupplierTotalTo, SupplierTotalFrom);

    #endregion

    #region Textes

    /// <summary>
    /// Reconstitue les textes qui composent eux-mêmes des chaînes localisées — libellés
    /// catalogue, puis message d'erreur résolu depuis le dernier refus API ou depuis la dernière
    /// saisie refusée localement.
    /// </summary>
    private void ApplyTexts()
    {
        // Each title depends on whether its editor holds an id, so this method runs again after
        // every Add, Edit or Cancel that changes those ids.
        CategoryEditorTitle = _localization.GetString(
            _editedCategoryId is not null ? "Expenses_Category_Edit" : "Expenses_Category_Add");

        SupplierEditorTitle = _localization.GetString(
            _editedSupplierId is not null ? "Expenses_Supplier_Edit" : "Expenses_Supplier_Add");

        RecurrenceEditorTitle = _localization.GetString(
            _editedRecurrenceId is not null ? "Expenses_Recurring_Edit" : "Expenses_Recurring_Add");

        DayOfMonthHintText = _localization.GetString(DayOfMonthHintKey);

        // Shows the hint only for a selected row flagged IsSystem; any other selection, or none,
        // clears it.
        CategoryHintText = SelectedCategory is { IsSystem: true }
            ? _localization.GetString("Expenses_Category_SystemHint")
            : string.Empty;

        SupplierHintText = SelectedSupplier is { IsReferenced: true }
            ? _localization.GetString("Expenses_Supplier_DeactivateHint")
            : string.Empty;

        // Formats the cents as a DA amount inside the period sentence. When no total is held, the
        // text stays empty, which hides it through HasSupplierTotal.
        SupplierTotalText = _supplierTotalCts is { } totalCts
            ? _localization.GetFormattedString(
                "Expenses_Supplier_TotalPeriod",
                ExpenseText.FormatAmountDa(_localization, totalCts))
            : string.Empty;

        // The error is re-resolved last, so a language change also translates a message already on
        // screen.
        ApplyErrorText();
    }

    /// <summary>
    /// Closes all three editors and drops their edited ids. It leaves the field values in place,
    /// since Add and Edit overwrite them before reopening.
    /// </summary>
    private void CloseEditors()
    {
        IsCategoryEditorOpen = false;
        IsSupplierEditorOpen = false;
        IsRecurrenceEditorOpen = false;

        _editedCategoryId = null;
        _editedSupplierId = null;
        _editedRecurrenceId = null;
    }

    private void ApplyApiError(ApiException exception)
    {
        // The exception is kept instead of the text, so ApplyErrorText can resolve it again in
        // another language.
        _refusal = exception;
        _localMessage = null;
        ApplyErrorText();

        // The status and error code go to the warning log each time an API refusal is shown.
        LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
    }

    private void ApplyLocalMessage(string key, bool fromErrors)
    {
        _refusal = null;
        // The key and its lookup kind are stored, not the resolved text, so Receive can translate
        // the message again.
        _localMessage = (key, fromErrors);
        ApplyErrorText();
    }

    private void ClearError()
    {
        _refusal = null;
        _localMessage = null;
        ApplyErrorText();
    }

    private void ApplyErrorText()
    {
        // An API refusal takes priority; in practice the three setters never leave both values set
        // at the same time.
        var error = _refusal;
        if (error is not null)
        {
            ErrorMessage = ExpenseText.ResolveError(_localization, error);
            return;
        }

        var localMessage = _localMessage;
        if (localMessage is null)
        {
            ErrorMessage = null;
            return;
        }

        var (key, fromErrors) = localMessage.Value;

        // Error codes are resolved through GetErrorMessage, plain UI keys through GetString.
        ErrorMessage = fromErrors
            ? _localization.GetErrorMessage(key)
            : _localization.GetString(key);
    }

    /// <summary>
    /// The category labels are rebuilt before the recurrence rows are relabelled, because those
    /// rows read _categoryLabels. The titles, hints, total and error are then resolved again in the
    /// new language.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        RebuildCategoryLabels();

        foreach (var row in Categories)
        {
            row.ApplyLabels(_localization);
        }

        foreach (var row in CategoryOptions)
        {
            row.ApplyLabels(_localization);
        }

        foreach (var row in Suppliers)
        {
            row.ApplyLabels(_localization);
        }

        foreach (var row in Recurrences)
        {
            row.ApplyLabels(_localization, _categoryLabels);
        }

        ApplyTexts();
    }

    #endregion

    /// <summary>
    /// Turns blank input into null and trims the rest, so optional supplier fields are never sent
    /// as empty or padded strings.
    /// </summary>
    private static string? OrNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static bool TryParseDayOfMonth(string? text, out int dayOfMonth)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign. " 5 " gives 5;
        // "-3" and "29" parse but fail the range check; "abc" or "" fail the parse.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out dayOfMonth))
        {
            return dayOfMonth is >= MinDayOfMonth and <= MaxDayOfMonth;
        }

        return false;
    }

    /// <summary>
    /// Source-generated log methods; the event ids 4806–4809 separate refusals, saves, activation
    /// changes and category moves in the logs.
    /// </summary>
    [LoggerMessage(EventId = 4806, Level = LogLevel.Warning,
        Message = "Référentiels M08 : appel refusé {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 4807, Level = LogLevel.Information,
        Message = "Référentiel M08 enregistré : {Referential} « {Label} »")]
    private partial void LogReferentialSaved(string referential, string label);

    [LoggerMessage(EventId = 4808, Level = LogLevel.Information,
        Message = "Référentiel M08 : {Referential} #{ItemId} passe à actif = {IsActive}")]
    private partial void LogActiveToggled(string referential, int itemId, bool isActive);

    [LoggerMessage(EventId = 4809, Level = LogLevel.Information,
        Message = "Référentiel M08 : catégorie #{CategoryId} déplacée (vers le haut : {MoveUp})")]
    private partial void LogCategoryMoved(int categoryId, bool moveUp);
}
