using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Patients;
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Billing;

/// <summary>
/// ViewModel de la boite de dialogue de facturation d'un dossier. Liste les soins realises non encore
/// factures (§2.4.4) ; l'animateur coche les soins a facturer, valide, et
/// reçoit le <see cref="PrintPreviewViewModel"/> de la facture venant d'etre emise pour pouvoir
/// l'imprimer. Le dialogue de facturation detient l'UI ; open/close remonte un bool via la
/// TaskCompletionSource, comme les autres dialogues de l'app.
/// </summary>
public sealed partial class CreateInvoiceViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>Cle de catalogue du message "aucun soin a facturer".</summary>
    private const string NothingToInvoiceKey = "ERR_M05_09";

    private readonly IBillingApiClient _billing;
    private readonly LocalizationService _localization;
    private readonly ILogger<CreateInvoiceViewModel> _logger;

    private TaskCompletionSource<bool>? _completion;
    private int _patientId;

    /// <summary>Les soins realises non encore factures, affiches dans la facture.</summary>
    public ObservableCollection<BillableActEntry> Acts { get; } = [];

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private bool hasNoBillableAct;

    [ObservableProperty]
    private string noBillableActText = string.Empty;

    /// <summary>Le texte de total (somme des soins coches), affiche sous la liste.</summary>
    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string? errorText;

    public CreateInvoiceViewModel(
        IBillingApiClient billing,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<CreateInvoiceViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(messenger);

        _billing = billing;
        _localization = localization;
        _logger = logger;

        PrintPreview = printPreview;
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>
    /// Le sous-dialogue d'apercu d'impression, ouvert une fois la facture emise. Disjoint du
    /// <see cref="IsOpen"/> ci-dessus.
    /// </summary>
    public PrintPreviewViewModel PrintPreview { get; }

    public async Task<bool> OpenAsync(int patientId)
    {
        // Reset runs first: it unsubscribes and drops the previous patient's rows before a new
        // completion is created.
        Reset();
        _patientId = patientId;

        // Continuations run asynchronously so TrySetResult in Close does not resume the caller
        // inline, before _completion is cleared and Close returns.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        IsOpen = true;

        // The caller keeps waiting after loading. A load failure leaves the dialog open with
        // ErrorText set, and only Create or Cancel completes the task.
        await LoadAsync();
        return await completion.Task;
    }

    protected override void OnErrorKeyUpdated()
    {
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    public void Receive(LanguageChangedMessage message)
    {
        foreach (var entry in Acts)
        {
            entry.ApplyLabels(_localization);
        }

        // Rebuilt in the new language along with the row texts, the total and any shown error.
        NoBillableActText = _localization.GetErrorMessage(NothingToInvoiceKey);
        Recompute();
        OnErrorKeyUpdated();
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // The selection is captured before any await, so toggling boxes during the call does not
        // change the request.
        var selected = Acts.Where(act => act.IsSelected)
            .Select(act => act.PerformedActId).ToList();
        // Also covers calls that bypass CanCreate; no request is sent for an empty selection.
        if (selected.Count == 0)
        {
            return;
        }

        InvoiceDocumentDto invoice;
        try
        {
            SetBusy(true);
            SetError(null);
            // Whitespace-only notes are sent as null; other notes are trimmed.
            var notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
            invoice = await _billing.CreateInvoiceAsync(
                new CreateInvoiceRequest(_patientId, selected, notes));
        }
        catch (ApiException exception)
        {
            // On failure the dialog stays open with the rows intact, so the user can retry or
            // cancel.
            SetError(exception.ErrorCode);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        LogInvoiceCreated(invoice.InvoiceId, _patientId, selected.Count);

        // On rend la main d'abord (IsOpen = false), puis la facture emise s'ouvre dans l'apercu
        // d'impression.
        IsOpen = false;
        // Close(true) runs only after this await completes. Until then the task stays pending, and
        // Cancel is ignored while the preview is open.
        await PrintPreview.OpenForEmissionAsync(SelvoMex.Domain.Enums.DocumentType.Invoice, invoice.InvoiceId);

        Close(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Sans garde, Cancel fermerait le popup de facture (IsOpen = false) laissant
        // PrintPreview orphelin a l'ecran. On ignore donc l'annulation tant que l'apercu est ouvert.
        if (PrintPreview.IsOpen)
        {
            return;
        }

        Close(false);
    }

    private async Task LoadAsync()
    {
        IReadOnlyList<BillableActRowDto> rows;
        try
        {
            SetBusy(true);
            SetError(null);
            rows = await _billing.GetBillableActsAsync(_patientId);
        }
        catch (ApiException exception)
        {
            SetError(exception.ErrorCode);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        ApplyBillableActs(rows);
    }

    private void ApplyBillableActs(IReadOnlyList<BillableActRowDto> rows)
    {
        ClearActs();
        // Sorted by date, then by id, so same-day acts keep a stable order across reloads.
        foreach (var row in rows.OrderBy(r => r.Date).ThenBy(r => r.PerformedActId))
        {
            var entry = new BillableActEntry(row, _localization);
            // Every subscription here is undone in ClearActs, which runs on each reset and reload.
            entry.Changed += OnActChanged;
            Acts.Add(entry);
        }
        // Set before Recompute, which re-evaluates CanCreate from it.
        HasNoBillableAct = Acts.Count == 0;
        Recompute();
    }

    /// <summary>Handler d'<see cref="BillableActEntry.Changed"/> nomme (jamais une methode anonyme) :
    /// il faut pouvoir le desinscrire a chaque rechargement.</summary>
    private void OnActChanged(object? sender, System.EventArgs e) => Recompute();

    /// <summary>Met a jour <see cref="TotalText"/> (somme des soins coches) + l'etat du bouton
    /// Facturer. 64 bits : somme de centimes sur un dossier entier.</summary>
    private void Recompute()
    {
        long totalCents = 0;
        foreach (var act in Acts)
        {
            if (act.IsSelected)
            {
                totalCents += act.FeeCts;
            }
        }

        TotalText = PatientTextFormatter.FormatAmountDa(_localization, totalCents);
        // CanCreate reads the selection, so the button must be re-queried after every toggle.
        CreateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>§2.4.4 : pas de facture vide, donc on refuse de creer l'action tant qu'aucun soin
    /// n'est coche (et bien sur tant qu'il n'y a rien a facturer).</summary>
    private bool CanCreate() => !IsBusy && !HasNoBillableAct && Acts.Any(act => act.IsSelected);

    private void ClearActs()
    {
        foreach (var act in Acts)
        {
            act.Changed -= OnActChanged;
        }
        Acts.Clear();
    }

    private void SetError(string? errorKey)
    {
        ErrorKey = errorKey;
        OnErrorKeyUpdated();
    }

    private void SetBusy(bool value)
    {
        IsBusy = value;
        // CanCreate reads IsBusy, which blocks a second Create while a call is in flight.
        CreateCommand.NotifyCanExecuteChanged();
    }

    private void Close(bool result)
    {
        IsOpen = false;
        // TrySetResult makes a second Close a no-op; clearing the field detaches this instance
        // from the finished dialog.
        _completion?.TrySetResult(result);
        _completion = null;
    }

    private void Reset()
    {
        ClearActs();
        HasNoBillableAct = false;
        NoBillableActText = _localization.GetErrorMessage(NothingToInvoiceKey);
        TotalText = PatientTextFormatter.FormatAmountDa(_localization, 0);
        Notes = string.Empty;
        SetError(null);
    }

    [LoggerMessage(EventId = 5701, Level = LogLevel.Information, Message = "Facture {InvoiceId} creee pour le dossier {PatientId} : {LineCount} soin(s).")]
    private partial void LogInvoiceCreated(int invoiceId, int patientId, int lineCount);

    [LoggerMessage(EventId = 5702, Level = LogLevel.Warning, Message = "Appel API du dialogue de facturation en echec : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
