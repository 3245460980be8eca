namespace SelvoMex.App.ViewModels.WorkOrders;

using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.WorkOrders;

using Microsoft.Extensions.Logging;

/// <summary>
/// Modale de référentiel des laboratoires — ouverte depuis
/// Paramètres. Liste les laboratoires (y compris inactifs, marqués visuellement),
/// ajoute, modifie et (des)active — suppression logique uniquement (D-130). Pas
/// de suppression dure (AR-2) : un laboratoire utilisé par des ordres ne peut que
/// passer inactif, signalé avant actif/inactif par
/// <see cref="LaboratoryRow.HasOpenWorkOrders"/>.
/// </summary>
public sealed partial class LaboratorySettingsViewModel :
    ViewModelBase,
    IRecipient<LanguageChangedMessage>
{
    private readonly IWorkOrdersApiClient _workOrders;
    private readonly LocalizationService _localization;
    private readonly ILogger<LaboratorySettingsViewModel> _logger;

    /// <summary>Identifiant du laboratoire en cours d'édition, ou null en création.</summary>
    private int? _editedLaboratoryId;

    /// <summary>Au moins un laboratoire a été créé ou modifié côté serveur.</summary>
    private bool _hasChanged;

    /// <summary>Dernier refus serveur, pour re-localiser le message à la volée.</summary>
    private ApiException? _refusal;

    /// <summary>Laboratoires affichés, y compris inactifs (D-130).</summary>
    public ObservableCollection<LaboratoryRow> Laboratories { get; } = [];

    [ObservableProperty]
    private bool isOpen;

    /// <summary>Vrai quand le référentiel ne contient aucun laboratoire.</summary>
    [ObservableProperty]
    private bool isEmpty = true;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    /// <summary>Laboratoire coché dans la liste, pour éditer/(dé)activer.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditLaboratoryCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleActiveCommand))]
    public partial LaboratoryRow? SelectedLaboratory { get; set; }

    /// <summary>Le brouillon d'ajout ou de modification est visible.</summary>
    [ObservableProperty]
    private bool isEditorOpen;

    /// <summary>Rappel sous la liste : la suppression n'est pas proposée (AR-2, D-130).</summary>
    [ObservableProperty]
    private string noDeleteHintText = string.Empty;

    /// <summary>
    /// Rappel « impossible de désactiver un laboratoire ayant des ordres ouverts »,
    /// affiché quand le laboratoire coché en a ; vide sinon.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenOrdersHint))]
    private string openOrdersHintText = string.Empty;

    /// <summary>Titre du brouillon d'ajout ou de modification (libellé localisé).</summary>
    [ObservableProperty]
    private string editorTitle = string.Empty;

    /// <summary>Nom du laboratoire à enregistrer (brouillon).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveLaboratoryCommand))]
    private string laboratoryName = string.Empty;

    /// <summary>Téléphone du laboratoire à enregistrer (brouillon).</summary>
    [ObservableProperty]
    private string laboratoryPhone = string.Empty;

    /// <summary>Adresse du laboratoire à enregistrer (brouillon).</summary>
    [ObservableProperty]
    private string laboratoryAddress = string.Empty;

    /// <summary>Notes du laboratoire à enregistrer (brouillon).</summary>
    [ObservableProperty]
    private string laboratoryNotes = string.Empty;

    public LaboratorySettingsViewModel(
        IWorkOrdersApiClient workOrders,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<LaboratorySettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _workOrders = workOrders;
        _localization = localization;
        _logger = logger;
        messenger.Register<LaboratorySettingsViewModel, LanguageChangedMessage>(
            this,
            static (recipient, message) => recipient.Receive(message));
        ApplyTexts();
    }

    /// <summary>Se produit quand l'utilisateur ferme la modale.</summary>
    public event EventHandler? Completed;

    /// <summary>Vrai quand le laboratoire coché a des ordres ouverts.</summary>
    public bool HasOpenOrdersHint => OpenOrdersHintText.Length > 0;

    /// <summary>Réinitialise l'écran et charge le référentiel.</summary>
    public async Task OpenAsync()
    {
        // Flags and selection are reset before loading, so a new session neither reports an
        // earlier change through Completed nor restores a previously ticked laboratory.
        _hasChanged = false;
        SelectedLaboratory = null;
        // The editor is closed before ApplyTexts, so the title comes from the "add" key, because
        // CloseEditor clears the edited identifier.
        CloseEditor();
        ClearError();
        ApplyTexts();
        IsOpen = true;
        await RunAsync(LoadLaboratoriesAsync);
    }

    /// <summary>
    /// Any change of selection, including the one made by a reload, recomputes the open-orders hint
    /// for the new row.
    /// </summary>
    partial void OnSelectedLaboratoryChanged(LaboratoryRow? value) => ApplyTexts();

    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        CloseEditor();
        ClearError();

        // Rien n'a changé côté serveur : aucun rechargement des listes liées.
        if (!_hasChanged)
        {
            return;
        }

        // Reset so that a second close without any new write does not raise Completed again.
        _hasChanged = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await RunAsync(LoadLaboratoriesAsync);
    }

    /// <summary>Ouvre un brouillon d'ajout, vide.</summary>
    [RelayCommand]
    private void AddLaboratory()
    {
        _editedLaboratoryId = null;
        LaboratoryName = string.Empty;
        LaboratoryPhone = string.Empty;
        LaboratoryAddress = string.Empty;
        LaboratoryNotes = string.Empty;
        ClearError();
        ApplyTexts();
        IsEditorOpen = true;
    }

    /// <summary>Ouvre le brouillon de modification pré-rempli du laboratoire coché.</summary>
    [RelayCommand(CanExecute = nameof(CanEditLaboratory))]
    private void EditLaboratory(LaboratoryRow? row)
    {
        // A row passed by the list item takes priority over the ticked laboratory.
        LaboratoryRow? target = row ?? SelectedLaboratory;
        if (target is null)
        {
            return;
        }

        // The identifier must be set before ApplyTexts, which picks the "edit" title from it.
        _editedLaboratoryId = target.Id;
        LaboratoryName = target.Name;
        LaboratoryPhone = target.Phone ?? string.Empty;
        LaboratoryAddress = target.Address ?? string.Empty;
        LaboratoryNotes = target.Notes ?? string.Empty;
        ClearError();
        ApplyTexts();
        IsEditorOpen = true;
    }

    private bool CanEditLaboratory(LaboratoryRow? row)
        => (row ?? SelectedLaboratory) is not null;

    /// <summary>
    /// Enregistre le laboratoire en cours d'édition : création si aucun
    /// identifiant (POST), mise à jour sinon (PUT, D-126). Recharge la liste à
    /// l'aboutissement.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveLaboratory))]
    private async Task SaveLaboratoryAsync()
    {
        // CanSaveLaboratory rejects blank names, so the trimmed name is never empty here.
        string name = LaboratoryName.Trim();
        SaveLaboratoryRequest request = new(
            name,
            OrNull(LaboratoryPhone),
            OrNull(LaboratoryAddress),
            OrNull(LaboratoryNotes));
        // Copied into a local so the write branches on the value at save time, not on the field
        // that CloseEditor and AddLaboratory reset.
        int? laboratoryId = _editedLaboratoryId;
        bool written = await WriteAsync(() => laboratoryId is { } id
            ? _workOrders.UpdateLaboratoryAsync(id, request)
            : _workOrders.CreateLaboratoryAsync(request));
        if (!written)
        {
            return;
        }

        // The editor closes only after a successful write; on a refusal it stays open with the
        // error shown.
        LogLaboratorySaved(name);
        IsEditorOpen = false;
        await RunAsync(LoadLaboratoriesAsync);
    }

    private bool CanSaveLaboratory()
        => !string.IsNullOrWhiteSpace(LaboratoryName);

    [RelayCommand]
    private void CancelEdit()
    {
        CloseEditor();
        ClearError();
        ApplyTexts();
    }

    /// <summary>
    /// (Dé)active le laboratoire coché : un refus serveur est localisé
    /// par <see cref="WorkOrderText.ResolveError"/> puis retenu par
    /// <see cref="ApplyApiError"/> — la liste n'est alors pas rechargée.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleActive))]
    private async Task ToggleActiveAsync(LaboratoryRow? row)
    {
        LaboratoryRow? target = row ?? SelectedLaboratory;
        if (target is null)
        {
            return;
        }

        // Identifier and target state are copied before the await because the reload replaces
        // every row; isActive is the requested state, the inverse of the current one.
        int laboratoryId = target.Id;
        bool isActive = !target.IsActive;
        bool written = await WriteAsync(
            () => _workOrders.SetLaboratoryActiveAsync(laboratoryId, isActive));
        if (!written)
        {
            return;
        }

        LogActiveToggled(laboratoryId, isActive);
        await RunAsync(LoadLaboratoriesAsync);
    }

    private bool CanToggleActive(LaboratoryRow? row)
        => (row ?? SelectedLaboratory) is not null;

    /// <summary>
    /// Recharge la liste depuis le référentiel, y compris les inactifs (D-130 —
    /// désactiver est réversible, contrairement à la suppression
    /// refusée) ; le laboratoire déjà coché est retrouvé s'il est encore là.
    /// </summary>
    private async Task LoadLaboratoriesAsync()
    {
        IReadOnlyList<LaboratoryDto> laboratories =
            await _workOrders.GetLaboratoriesAsync(includeInactive: true);
        // Read before Clear so the same laboratory can be ticked again in the rebuilt list.
        int? selectedId = SelectedLaboratory?.Id;

        Laboratories.Clear();
        foreach (LaboratoryDto laboratory in laboratories)
        {
            Laboratories.Add(LaboratoryRow.From(_localization, laboratory));
        }

        // If the laboratory is gone, or none was ticked, the selection becomes null.
        SelectedLaboratory = Laboratories.FirstOrDefault(row => row.Id == selectedId);
        IsEmpty = Laboratories.Count == 0;
    }

    /// <summary>Exécute une opération sous entrée bloquée.</summary>
    private async Task<bool> RunAsync(Func<Task> operation)
    {
        // Each call first drops the previous refusal. Only ApiException is caught; any other
        // exception propagates after IsBusy is reset in finally.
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

    /// <summary>
    /// Exécute une écriture sous entrée bloquée ; marque le référentiel comme
    /// modifié à l'aboutissement, pour signaler la fermeture par <see cref="Completed"/>.
    /// </summary>
    private async Task<bool> WriteAsync(Func<Task> write)
    {
        bool written = await RunAsync(write);
        if (!written)
        {
            return false;
        }

        // Set only on success, so a refused write never triggers Completed on close.
        _hasChanged = true;
        return true;
    }

    private void ApplyTexts()
    {
        EditorTitle = _localization.GetString(_editedLaboratoryId is null
            ? "WorkOrders_Lab_Add" : "WorkOrders_Lab_Edit");
        NoDeleteHintText = _localization.GetString("WorkOrders_Lab_NoDeleteHint");
        // The hint is filled only for a ticked row with open orders; otherwise it is empty and
        // HasOpenOrdersHint is false.
        OpenOrdersHintText = SelectedLaboratory is { HasOpenWorkOrders: true } selected
            ? _localization.GetFormattedString(
                "WorkOrders_Lab_OpenOrdersHint",
                WorkOrderText.FormatCount(selected.OpenWorkOrderCount))
            : string.Empty;
        ApplyErrorText();
    }

    private void CloseEditor()
    {
        IsEditorOpen = false;
        // Clearing the identifier makes the next save a creation and the next title "add".
        _editedLaboratoryId = null;
    }

    private void ApplyApiError(ApiException exception)
    {
        // The exception itself is kept, not its text, so Receive can translate it again after a
        // language change.
        _refusal = exception;
        ApplyErrorText();
        LogApiCallFailed((int)exception.StatusCode, exception.ErrorCode);
    }

    private void ClearError()
    {
        _refusal = null;
        ApplyErrorText();
    }

    private void ApplyErrorText()
        => ErrorMessage = _refusal is null
            ? null!
            : WorkOrderText.ResolveError(_localization, _refusal);

    /// <summary>Re-résout les textes et la culture des lignes déjà chargées.</summary>
    public void Receive(LanguageChangedMessage message)
    {
        // Rows are relabelled in place rather than reloaded, so a language change makes no server
        // call and keeps the selection.
        foreach (LaboratoryRow row in Laboratories)
        {
            row.ApplyLabels(_localization);
        }

        ApplyTexts();
    }

    /// <summary>Texte rogné, ou <see langword="null"/> s'il est vide (D-126, AR-2).</summary>
    private static string? OrNull(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [LoggerMessage(
        EventId = 4917,
        Level = LogLevel.Warning,
        Message = "Référentiel des laboratoires : appel refusé {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(
        EventId = 4918,
        Level = LogLevel.Information,
        Message = "Laboratoire enregistré : « {Name} »")]
    private partial void LogLaboratorySaved(string name);

    [LoggerMessage(
        EventId = 4919,
        Level = LogLevel.Information,
        Message = "Laboratoire #{LaboratoryId} passe à actif = {IsActive}")]
    private partial void LogActiveToggled(int laboratoryId, bool isActive);
}
