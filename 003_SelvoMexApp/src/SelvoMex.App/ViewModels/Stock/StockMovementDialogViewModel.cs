/*
 * Drives a dialog that records an in, out or adjustment stock movement on one item through the
 * stock API client. OpenAsync resets all inputs, opens the dialog, then loads the item's name,
 * unit and current quantity. Confirm submits without the expired flag. When the server refuses
 * with one specific error code, a second prompt opens, and ConfirmExpired resends the same entry
 * with the flag set. A successful save closes the dialog and raises Completed, and a language
 * change re-localizes the title and the stored refusal without calling the API again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Saisie d'un mouvement de stock – entrée, sortie ou ajustement – sur un article.
/// </summary>
public sealed partial class StockMovementDialogViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IStockApiClient _stock;
    private readonly IClock _clock;
    private readonly LocalizationService _localization;
    private readonly ILogger<StockMovementDialogViewModel> _logger;

    /// <summary>Nom de l'unité de l'article, utilisé au bandeau de dépassement.</summary>
    private string _unit = string.Empty;

    /// <summary>
    /// Set by OpenAsync and read by SubmitAsync, both for the request and as the Completed
    /// argument.
    /// </summary>
    private int _stockItemId;

    /// <summary>
    /// The last API refusal, kept so Receive can re-resolve its text in the new language; it is
    /// cleared on open and at the start of each submit.
    /// </summary>
    private ApiException? _refusal;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private string titleText = string.Empty;

    [ObservableProperty]
    private string itemNameText = string.Empty;

    [ObservableProperty]
    private string currentQuantityText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdjustment))]
    private StockMovementType movementType = StockMovementType.In;

    /// <summary>
    /// Each edit re-evaluates ConfirmCommand, so the button follows CanConfirm.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string quantity = string.Empty;

    [ObservableProperty]
    private DateOnly movedOn;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isExpiredPromptOpen;

    [ObservableProperty]
    private string expiredMessageText = string.Empty;

    [ObservableProperty]
    private string expiredSubjectText = string.Empty;

    public StockMovementDialogViewModel(
        IStockApiClient stock,
        IClock clock,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<StockMovementDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _stock = stock;
        _clock = clock;
        _localization = localization;
        _logger = logger;
        movedOn = clock.Today;
        // The static lambda captures nothing and forwards each language message to Receive.
        messenger.Register<StockMovementDialogViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Émis après un mouvement accepté, avec l'article touché.</summary>
    public event EventHandler<int>? Completed;

    /// <summary>Vrai pour un ajustement d'inventaire.</summary>
    public bool IsAdjustment => MovementType == StockMovementType.Adjustment;

    /// <summary>Ouvre la fenêtre pour le type donné sur l'article donné.</summary>
    public async Task OpenAsync(int stockItemId, StockMovementType type)
    {
        _stockItemId = stockItemId;
        _refusal = null;
        // The type is set before ApplyTitle so the title uses the new type rather than the
        // previous one.
        MovementType = type;
        Quantity = string.Empty;
        MovedOn = _clock.Today;
        Notes = string.Empty;
        ErrorMessage = null;
        IsExpiredPromptOpen = false;
        ExpiredMessageText = string.Empty;
        ExpiredSubjectText = string.Empty;
        ItemNameText = string.Empty;
        CurrentQuantityText = string.Empty;
        _unit = string.Empty;
        ApplyTitle();
        // The dialog opens before the item loads, so name and quantity stay blank until
        // GetItemAsync returns.
        IsOpen = true;

        try
        {
            var detail = await _stock.GetItemAsync(stockItemId);
            Apply(detail);
        }
        catch (ApiException ex)
        {
            // A failed load leaves the dialog open with the error shown, and keeps the exception
            // so the text can be re-localized.
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        IsExpiredPromptOpen = false;
    }

    [RelayCommand]
    private void SelectType(StockMovementType type)
    {
        MovementType = type;
        ApplyTitle();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsync() => SubmitAsync(confirmExpired: false);

    /// <summary>
    /// The quantity must parse and have a magnitude above 1e-9, so "0" or unparseable text disables
    /// Confirm, while a negative value such as "-2" is accepted.
    /// </summary>
    private bool CanConfirm()
        => StockText.TryParseQuantity(Quantity, out var quantity) && Math.Abs(quantity) > 1e-9;

    [RelayCommand]
    private Task ConfirmExpiredAsync() => SubmitAsync(confirmExpired: true);

    [RelayCommand]
    private void DismissExpired() => IsExpiredPromptOpen = false;

    private async Task SubmitAsync(bool confirmExpired)
    {
        // ConfirmExpired has no CanExecute, so this guard is what stops an unparseable quantity
        // there; a zero still passes.
        if (!StockText.TryParseQuantity(Quantity, out var quantity))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            var request = new CreateStockMovementRequest(
                MovementType,
                quantity,
                MovedOn,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                confirmExpired);
            await _stock.CreateMovementAsync(_stockItemId, request);
            LogMovementSaved(_stockItemId, MovementType, quantity);
            IsExpiredPromptOpen = false;
            IsOpen = false;
            // Raised only after the API accepts the movement and the dialog has closed.
            Completed?.Invoke(this, _stockItemId);
        }
        catch (ApiException ex)
        {
            _refusal = ex;
            // An ordinal match on this code opens the expired prompt instead of the error line and
            // is not logged; every other refusal goes to ErrorMessage and the log.
            if (string.Equals(ex.ErrorCode, "AVT_M10_05", StringComparison.Ordinal))
            {
                ExpiredMessageText = StockText.ResolveError(_localization, ex);
                ApplyExpiredSubject();
                IsExpiredPromptOpen = true;
            }
            else
            {
                ErrorMessage = StockText.ResolveError(_localization, ex);
                LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            }
        }
        finally
        {
            // Busy is cleared on success, on a refusal and on any other exception that escapes.
            IsBusy = false;
        }
    }

    private void Apply(StockItemDetailDto detail)
    {
        ItemNameText = detail.Row.Name;
        _unit = detail.Row.Unit;
        // The formatted quantity and the unit are joined with one space.
        CurrentQuantityText = $"{StockText.FormatQuantity(detail.Row.Quantity)} {detail.Row.Unit}";
    }

    /// <summary>Applique le titre du type courant.</summary>
    private void ApplyTitle()
    {
        // Any type other than In or Out uses the adjustment title.
        TitleText = _localization.GetString(MovementType switch
        {
            StockMovementType.In => "Stock_Movement_TitleIn",
            StockMovementType.Out => "Stock_Movement_TitleOut",
            _ => "Stock_Movement_TitleAdjust",
        });
    }

    /// <summary>Recompose l'objet du bandeau à partir de la saisie courante.</summary>
    private void ApplyExpiredSubject()
    {
        // Uses the current TitleText and the trimmed quantity, so ApplyTitle must run first, as it
        // does in Receive.
        ExpiredSubjectText = _localization.GetFormattedString(
            "Stock_Expired_Subject",
            TitleText,
            Quantity.Trim(),
            _unit,
            ItemNameText);
    }

    /// <summary>Relocalise le message en attente à chaud, sans le rejouer.</summary>
    public void Receive(LanguageChangedMessage message)
    {
        ApplyTitle();
        // With no pending refusal, only the title needs re-localizing.
        if (_refusal is null)
        {
            return;
        }

        var text = StockText.ResolveError(_localization, _refusal);
        // The new text goes where the refusal is currently shown: the expired prompt and its
        // subject, or the error line.
        if (IsExpiredPromptOpen)
        {
            ExpiredMessageText = text;
            ApplyExpiredSubject();
        }
        else
        {
            ErrorMessage = text;
        }
    }

    /// <summary>
    /// Called for load failures and for refusals other than the expired code.
    /// </summary>
    [LoggerMessage(EventId = 5011, Level = LogLevel.Warning, Message = "Saisie de mouvement refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    /// <summary>
    /// Written only after CreateMovementAsync succeeds.
    /// </summary>
    [LoggerMessage(EventId = 5012, Level = LogLevel.Information, Message = "Mouvement {Type} de {Quantity} inscrit sur l'article {StockItemId}")]
    private partial void LogMovementSaved(int stockItemId, StockMovementType type, double quantity);
}
