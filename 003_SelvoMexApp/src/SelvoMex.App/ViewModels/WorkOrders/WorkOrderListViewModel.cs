/*
 * View model for a work-order list screen: it queries the work-orders API with the trimmed search
 * text, the selected status chip and the overdue toggle, then rebuilds the rows, counts and footer
 * from the response. Every reload goes through LoadAsync, which lets only one load run at a time
 * and runs one more pass if further requests arrived meanwhile. Loads are started by navigation,
 * filter changes, chip selection, the refresh command and four messenger messages. Creating and
 * editing are not done here: commands only raise EditRequested or LaboratoriesRequested, gated by
 * write access to module M09, which is read once at construction.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.WorkOrders;

/// <summary>
/// Liste des bons de travaux (écran M09) : recherche instantanée, puce de filtre par
/// statut avec <c>N</c>, bascule « En retard », ligne mise en évidence au tour des
/// labos, totaux du bas. Le surlignage des retards ne dépend d’aucun push.
/// </summary>
public sealed partial class WorkOrderListViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<WorkOrderChanged>,
    IRecipient<LabWorkOverdue>,
    IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Module key passed to the session to look up the access level that sets CanWrite.
    /// </summary>
    private const string WorkOrdersModule = "M09";

    private readonly IWorkOrdersApiClient _workOrders;
    private readonly IWorkOrderNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<WorkOrderListViewModel> _logger;

    /// <summary>
    /// Null means no status filter. Chip selection sets it, and a pending search clears it.
    /// </summary>
    private WorkOrderStatus? _selectedStatus;
    private bool _isLoadInFlight;
    /// <summary>
    /// Set when a load is requested while another is running. The do/while loop in LoadAsync checks
    /// it and runs another pass.
    /// </summary>
    private bool _isLoadQueued;
    /// <summary>
    /// While true, the SearchText and OverdueOnly change handlers skip their own loads, so a
    /// pending search that changes both starts no loads of its own. OnNavigatedToAsync then
    /// performs the single load.
    /// </summary>
    private bool _isApplyingPendingSearch;

    [ObservableProperty]
    private ObservableCollection<WorkOrderRow> rows = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditWorkOrderCommand))]
    private WorkOrderRow? selectedRow;

    [ObservableProperty]
    private ObservableCollection<WorkOrderStatusChip> statusFilters = [];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool overdueOnly;

    [ObservableProperty]
    private int totalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOverdue))]
    private int overdueCount;

    [ObservableProperty]
    private string footerText = string.Empty;

    [ObservableProperty]
    private bool isEmpty = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewWorkOrderCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditWorkOrderCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenLaboratoriesCommand))]
    private bool canWrite;

    [ObservableProperty]
    private string? errorMessage;

    public WorkOrderListViewModel(
        IWorkOrdersApiClient workOrders,
        IWorkOrderNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<WorkOrderListViewModel> logger)
    {
        // workOrders and logger are stored without a null check.
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _workOrders = workOrders;
        _navigation = navigation;
        _localization = localization;
        _logger = logger;

        ObservableCollection<WorkOrderStatusChip> chips = [];
        foreach (WorkOrderStatusChip chip in WorkOrderStatusChip.CreateDefaults(localization))
        {
            chips.Add(chip);
        }

        // The backing field is assigned directly, so no property-change notification is raised
        // while the object is being built.
        statusFilters = chips;

        // Computed once, so a change of access level after construction does not re-enable or
        // disable the write commands.
        CanWrite = session.GetAccessLevel(WorkOrdersModule) == AccessLevel.Write;

        // Static lambdas receive the recipient as r, so no closure over this is captured. Each
        // message type is routed to the matching Receive overload.
        messenger.Register<WorkOrderListViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<WorkOrderListViewModel, WorkOrderChanged>(this, static (r, m) => r.Receive(m));
        messenger.Register<WorkOrderListViewModel, LabWorkOverdue>(this, static (r, m) => r.Receive(m));
        messenger.Register<WorkOrderListViewModel, RealtimeReconnectedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Demande d’ouverture du bon de création (<c>null</c>) ou de modification (id).
    /// </summary>
    public event EventHandler<int?>? EditRequested;

    /// <summary>Demande d’ouverture des laboratoires.</summary>
    public event EventHandler? LaboratoriesRequested;

    public bool HasOverdue => OverdueCount > 0;

    /// <summary>
    /// Au premier affichage, consomme un éventuel numéro déposé par la recherche
    /// universelle : il pré-remplit la recherche, exactement comme une frappe.
    /// </summary>
    public override Task OnNavigatedToAsync()
    {
        string? number = _navigation.ConsumePendingNumber();
        if (number is not null)
        {
            ApplyPendingSearch(number);
        }

        return LoadAsync();
    }

    private void ApplyPendingSearch(string number)
    {
        _isApplyingPendingSearch = true;
        try
        {
            // Resets every filter so the pre-filled number is searched across all statuses,
            // including those not overdue.
            _selectedStatus = null;
            foreach (WorkOrderStatusChip chip in StatusFilters)
            {
                // Selects only the chip that has no status value and deselects every other chip,
                // matching the null _selectedStatus.
                chip.IsSelected = !chip.Status.HasValue;
            }

            OverdueOnly = false;
            SearchText = number;
        }
        finally
        {
            _isApplyingPendingSearch = false;
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        if (!_isApplyingPendingSearch)
        {
            // The task is discarded, and LoadAsync handles ApiException itself. A change made
            // during a running load is queued rather than started in parallel.
            _ = LoadAsync();
        }
    }

    partial void OnOverdueOnlyChanged(bool value)
    {
        if (!_isApplyingPendingSearch)
        {
            _ = LoadAsync();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task SelectStatusAsync(WorkOrderStatusChip? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }

        _selectedStatus = chip.Status;

        foreach (WorkOrderStatusChip other in StatusFilters)
        {
            // Reference comparison keeps exactly one chip selected, even if two chips carry the
            // same status value.
            other.IsSelected = ReferenceEquals(other, chip);
        }

        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void NewWorkOrder() => EditRequested?.Invoke(this, null);

    [RelayCommand(CanExecute = nameof(CanEditWorkOrder))]
    private void EditWorkOrder(WorkOrderRow? row)
    {
        // An explicit command parameter takes precedence over the current selection.
        // CanEditWorkOrder applies the same fallback, so the command is enabled exactly when a
        // target exists.
        WorkOrderRow? target = row ?? SelectedRow;
        if (target is not null)
        {
            EditRequested?.Invoke(this, target.Id);
        }
    }

    private bool CanEditWorkOrder(WorkOrderRow? row) => CanWrite && (row ?? SelectedRow) is not null;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void OpenLaboratories() => LaboratoriesRequested?.Invoke(this, EventArgs.Empty);

    // --- Chargement (GET liste) -----------------------------------------------

    /// <summary>
    /// Chargement unique à la fois : un appel arrivé pendant qu’une liste est en cours
    /// de rendu est mémorisé et rejoué une fois pour toutes, plus jamais d’appels en
    /// rafale.
    /// </summary>
    private async Task LoadAsync()
    {
        // For example, typing "A" starts a load, and typing "B" and then "C" during that fetch
        // only set the flag. When the first fetch ends, one more pass runs with the current text
        // "ABC".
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
                // Cleared before each pass, so only requests that arrive during this pass cause
                // another iteration.
                _isLoadQueued = false;
                await LoadListAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // An ApiException exits the loop, so any queued pass is not run until the next call.
            ErrorMessage = WorkOrderText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            // Runs on success and failure alike, so a later call can always start a new load.
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadListAsync()
    {
        // A blank or whitespace-only search is sent as a null query.
        string search = SearchText.Trim();

        WorkOrderListDto dto = await _workOrders.GetListAsync(
            query: search.Length == 0 ? null : search,
            status: _selectedStatus,
            overdueOnly: OverdueOnly);

        // The selected id is captured before the rows are replaced, so the selection can be
        // restored to the row with the same id. If that row is gone, or nothing was selected, the
        // selection becomes null.
        int? selectedId = SelectedRow?.Id;

        ObservableCollection<WorkOrderRow> items = [];
        foreach (WorkOrderRow row in dto.Rows.Select(row => WorkOrderRow.From(_localization, row)))
        {
            items.Add(row);
        }

        // The whole collection is swapped, which raises a single property change instead of one
        // notification per item.
        Rows = items;
        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId);

        // Both totals come from the server response, while IsEmpty reflects only the rows actually
        // returned.
        TotalCount = dto.TotalCount;
        OverdueCount = dto.OverdueCount;
        IsEmpty = Rows.Count == 0;
        ApplyFooter();
    }

    private void ApplyFooter()
    {
        // With 12 orders and 0 overdue, this uses WorkOrders_Footer with "12". With 3 overdue, it
        // uses WorkOrders_Footer_Overdue with the two counts.
        FooterText = OverdueCount == 0
            ? _localization.GetFormattedString("WorkOrders_Footer", WorkOrderText.FormatCount(TotalCount))
            : _localization.GetFormattedString(
                "WorkOrders_Footer_Overdue",
                WorkOrderText.FormatCount(TotalCount),
                WorkOrderText.FormatCount(OverdueCount));
    }

    // --- Chargement déclenché par la messagerie -------------------------------

    public void Receive(LanguageChangedMessage message)
    {
        // Existing chips are relabeled in place, so their selection state is kept.
        foreach (WorkOrderStatusChip chip in StatusFilters)
        {
            chip.ApplyLabels(_localization);
        }

        // Les libellés de statut et l’empreinte des lignes passent par la langue.
        _ = LoadAsync();
    }

    /// <summary>
    /// Any change triggers a full reload, whatever the message contains.
    /// </summary>
    public void Receive(WorkOrderChanged message) => _ = LoadAsync();

    public void Receive(LabWorkOverdue message)
    {
        // Only this receiver rejects a null message, because it reads the message's fields for the
        // log entry.
        ArgumentNullException.ThrowIfNull(message);
        LogOverdueReceived(message.WorkOrderId, message.DaysOverdue);

        _ = LoadAsync();
    }

    /// <summary>
    /// After a realtime reconnection, the list is reloaded in full.
    /// </summary>
    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();

    /// <summary>
    /// Un appel API a échoué. L’identifiant et le chemin n’appartiennent pas à la
    /// charge utile de la trace.
    /// </summary>
    [LoggerMessage(EventId = 4901, Level = LogLevel.Warning, Message = "Appel M09 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    /// <summary>
    /// Un rappel de retard est arrivé.
    /// </summary>
    [LoggerMessage(EventId = 4902, Level = LogLevel.Information, Message = "Bon {WorkOrderId} signalé en retard de {DaysOverdue} jour(s) par le worker")]
    private partial void LogOverdueReceived(int workOrderId, int daysOverdue);
}
