/*
 * Runs a modal document preview. Each open method loads a payload from a server preview, from a
 * reprint of an emitted document, or from a local draft, and renders it to page bitmaps. It then
 * returns a task that ends only when the dialog closes: true after a successful print, false on
 * cancel or load failure. Language and cost-checkbox choices re-render the preview and reach the
 * PDF through WithLocalChoices, but are never sent back. Print and Export first emit the document
 * if the payload has no DocumentId, then output the PDF, archive stock-take reports and record the
 * output. Each open call overwrites the shared fields, while the logo is cached across opens.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Printing;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Documents;

public sealed partial class PrintPreviewViewModel : ObservableObject, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Seconds the export toast stays visible before the timer hides it.
    /// </summary>
    private const int ToastSeconds = 5;
    private readonly IDocumentsApiClient _documents;
    private readonly ISettingsApiClient _settings;
    private readonly IDocumentPreviewRenderer _renderer;
    private readonly IDocumentPrintService _printer;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ILogger<PrintPreviewViewModel> _logger;
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer;
    /// <summary>
    /// Payload being previewed. It is null while closed and is replaced by the server payload after
    /// emission.
    /// </summary>
    private DocumentPayloadDto? _payload;
    /// <summary>
    /// Cached logo bytes. A failed fetch leaves this null, so the next EnsureLogoAsync call tries
    /// again.
    /// </summary>
    private byte[]? _logo;
    private DocumentType _type;
    /// <summary>
    /// Zero for reprints and local drafts, which never go through emission with a source.
    /// </summary>
    private int _sourceId;
    private DocumentParametersDto? _parameters;
    /// <summary>
    /// Task handed to the open caller. It is completed by Close or by a failed load, then cleared.
    /// </summary>
    private TaskCompletionSource<bool>? _completion;

    public ObservableCollection<BitmapSource> Pages { get; } = [];

    public ObservableCollection<string> Printers { get; } = [];

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private Language documentLanguage = Language.Fr;

    /// <summary>
    /// Radio-button pair: setting false does nothing, so only the button being checked changes the
    /// language. Change notifications come from OnDocumentLanguageChanged.
    /// </summary>
    public bool IsFrenchDocument
    {
        get => DocumentLanguage == Language.Fr;
        set
        {
            if (value)
            {
                DocumentLanguage = Language.Fr;
            }
        }
    }

    public bool IsArabicDocument
    {
        get => DocumentLanguage == Language.Ar;
        set
        {
            if (value)
            {
                DocumentLanguage = Language.Ar;
            }
        }
    }

    /// <summary>
    /// Toggling this re-evaluates CanOperate, which disables Print and Export during server calls
    /// and file writes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string selectedPrinter;

    [ObservableProperty]
    private int copies = 1;

    [ObservableProperty]
    private string numberText = string.Empty;

    [ObservableProperty]
    private string titleText = string.Empty;

    [ObservableProperty]
    private string errorKey = string.Empty;

    [ObservableProperty]
    private string errorText = string.Empty;

    [ObservableProperty]
    private bool hasNoPrinter;

    [ObservableProperty]
    private string toastKey = string.Empty;

    [ObservableProperty]
    private bool isToastVisible;

    /// <summary>
    /// True while the payload has no DocumentId, meaning a print or export will emit the document
    /// first.
    /// </summary>
    [ObservableProperty]
    private bool isPendingEmission;

    /// <summary>
    /// Only OpenAsync sets this, and it is true only for LedgerBook.
    /// </summary>
    [ObservableProperty]
    private bool doesExportLockSource;

    [ObservableProperty]
    private bool hasCostOption;

    [ObservableProperty]
    private bool printsLaboratoryCost;

    /// <summary>
    /// Brouillon en cours de frappe (fiche patient non enregistree) : la sortie n'a
    /// ni numero ni enregistrement, l'ecran desactive les changements de langue.
    /// </summary>
    private bool _isLocalPayload;

    public PrintPreviewViewModel(
        IDocumentsApiClient documents,
        ISettingsApiClient settings,
        IDocumentPreviewRenderer renderer,
        IDocumentPrintService printer,
        IFilePickerService filePicker,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<PrintPreviewViewModel> logger)
    {
        _documents = documents;
        _settings = settings;
        _renderer = renderer;
        _printer = printer;
        _filePicker = filePicker;
        _localization = localization;
        _logger = logger;
        _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
        _toastTimer.Tick += OnToastTick;
        // Subscribes Receive to LanguageChangedMessage so the title and error text follow the UI
        // language.
        messenger.RegisterAll(this);
    }

    /// <summary>
    /// Loads a server preview without emitting. Emission waits until Print or Export. A null
    /// language falls back to the current UI language.
    /// </summary>
    public Task<bool> OpenForEmissionAsync(DocumentType type, int sourceId, DocumentParametersDto? parameters = null, Language? language = null) =>
        OpenAsync(type, sourceId, parameters, null, language);

    /// <summary>
    /// Reprint uses source id 0. After the load, _type is replaced by the type carried in the
    /// server payload.
    /// </summary>
    public Task<bool> OpenForReprintAsync(int documentId, DocumentType type) =>
        OpenAsync(type, 0, null, documentId, null);

    /// <summary>
    /// Apercu, impression et exportation d'une fiche locale a enregistrer au lieu
    /// d'un document emis. Aucun numero ni enregistrement : langue et case au cout
    /// sont appliquees au message <see cref="DocumentPayloadDto"/>.
    /// </summary>
    public async Task<bool> OpenForLocalPayloadAsync(DocumentPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        _type = payload.Type;
        _sourceId = 0;
        _parameters = null;
        _payload = payload;
        _isLocalPayload = true;
        // These computed properties read _isLocalPayload, which raises no notification itself.
        OnPropertyChanged(nameof(CanChangeLanguage));
        OnPropertyChanged(nameof(ShowsNumber));
        // Continuations run asynchronously, so the caller does not resume inline inside Close or
        // TrySetResult while this method is still running.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        DocumentLanguage = payload.Language;
        Copies = 1;
        ErrorKey = string.Empty;
        DoesExportLockSource = false;
        PrintsLaboratoryCost = false;
        // This is provisional: RenderCurrent recomputes HasCostOption from whether the payload has
        // a WorkOrder.
        HasCostOption = false;
        IsOpen = true;
        LoadPrinters();
        await EnsureLogoAsync();
        // A failed call returns null, and the draft then keeps the cabinet identity it was typed
        // with.
        var cabinet = await LoadCabinetAsync();
        if (cabinet is not null)
        {
            // Identite du cabinet a jour ; les autres champs de la fiche restent
            // tels que saisis.
            _payload = payload with { Cabinet = cabinet };
        }
        RenderCurrent();
        // There is no failure path here, so the task ends only through Close.
        return await completion.Task;
    }

    /// <summary>
    /// Langue de l'apercu et de l'edition : un brouillon local garde la langue
    /// de sa fiche.
    /// </summary>
    public bool CanChangeLanguage => !_isLocalPayload;

    /// <summary>
    /// Numero d'edition : aucune sortie d'un brouillon local n'en porte, et les
    /// etats non numerotes n'en prennent jamais.
    /// </summary>
    public bool ShowsNumber => !_isLocalPayload && !IsUnnumberedState(_type);

    /// <summary>
    /// These types never show an edition number, even after emission.
    /// </summary>
    private static bool IsUnnumberedState(DocumentType type) =>
        type is DocumentType.StockPeriodReport
            or DocumentType.Payslip
            or DocumentType.G50Mirror
            or DocumentType.LedgerBook;

    private async Task<bool> OpenAsync(DocumentType type, int sourceId, DocumentParametersDto? parameters, int? documentId, Language? language)
    {
        _type = type;
        _sourceId = sourceId;
        _parameters = parameters;
        _isLocalPayload = false;
        OnPropertyChanged(nameof(CanChangeLanguage));
        OnPropertyChanged(nameof(ShowsNumber));
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        // Set before loading so the preview or reprint request asks for this language.
        DocumentLanguage = language ?? _localization.CurrentLanguage;
        Copies = 1;
        ErrorKey = string.Empty;
        DoesExportLockSource = type == DocumentType.LedgerBook;
        PrintsLaboratoryCost = false;
        HasCostOption = type == DocumentType.WorkOrder;
        IsOpen = true;
        LoadPrinters();
        // Both loaders return false after an ApiException, with ErrorKey already set. The dialog
        // then closes and the caller's await yields false.
        var loaded = documentId.HasValue ? await LoadReprintAsync(documentId.Value) : await LoadPreviewAsync();
        if (!loaded)
        {
            IsOpen = false;
            completion.TrySetResult(false);
        }
        return await completion.Task;
    }

    private void LoadPrinters()
    {
        Printers.Clear();
        foreach (var printer in _printer.GetPrinters())
        {
            Printers.Add(printer);
        }
        // Imprimante memorisee pour ce type de document.
        SelectedPrinter = _printer.GetPreferredPrinter(_type);
        // Only flags the empty list for the view: CanOperate does not check printers.
        HasNoPrinter = Printers.Count == 0;
    }

    private async Task<bool> LoadPreviewAsync()
    {
        IsBusy = true;
        try
        {
            // A preview does not emit, so the payload usually has no Number and NumberText shows
            // the pending text.
            var payload = await _documents.PreviewAsync(
                new DocumentPreviewRequest(_type, _sourceId, DocumentLanguage, _parameters));
            _payload = payload;
            await EnsureLogoAsync();
            RenderCurrent();
            return true;
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogPreviewFailed(ex.StatusCode, ex.ErrorCode);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<bool> LoadReprintAsync(int documentId)
    {
        IsBusy = true;
        try
        {
            var payload = await _documents.ReprintAsync(documentId, DocumentLanguage);
            _payload = payload;
            // The reprinted payload decides the type used later for the remembered printer and for
            // archiving.
            _type = _payload.Type;
            await EnsureLogoAsync();
            RenderCurrent();
            return true;
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogPreviewFailed(ex.StatusCode, ex.ErrorCode);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<CabinetIdentityDto?> LoadCabinetAsync()
    {
        try
        {
            // Failure is logged under the logo-unavailable event and yields null.
            return await _settings.GetCabinetIdentityAsync();
        }
        catch (ApiException ex)
        {
            LogLogoUnavailable(ex.StatusCode);
            return null;
        }
    }

    private async Task EnsureLogoAsync()
    {
        // The logo is fetched at most once successfully per instance.
        if (_logo is not null)
        {
            return;
        }

        try
        {
            _logo = await _settings.GetCabinetLogoAsync();
        }
        catch (ApiException ex)
        {
            // Logo optionnel : sans logo, repli sur le monogramme.
            LogLogoUnavailable(ex.StatusCode);
            _logo = null;
        }
    }

    private void RenderCurrent()
    {
        if (_payload is null)
        {
            return;
        }

        // Derived from the payload, overriding the type check done when the dialog opened.
        HasCostOption = _payload.WorkOrder is not null;
        // Choices apply to a copy, so _payload keeps the server values and toggling back loses
        // nothing.
        var current = WithLocalChoices(_payload);
        Pages.Clear();
        foreach (var page in _renderer.RenderPages(current, _logo))
        {
            Pages.Add(page);
        }

        // Example: a preview payload with no DocumentId sets this to true; once emission returns
        // an id, RenderCurrent sets it to false.
        IsPendingEmission = !_payload.DocumentId.HasValue;
        NumberText = string.IsNullOrEmpty(_payload.Number)
            ? _localization.GetString("Documents_Preview_NumberPending")
            : _payload.Number;
        var typeName = _localization.GetString($"Documents_Type_{_payload.Type}");
        // Example: type name "Invoice" with Number "F-12" gives "Invoice — F-12"; with no number
        // the title is just "Invoice".
        TitleText = string.IsNullOrEmpty(_payload.Number) ? typeName : $"{typeName} — {_payload.Number}";
    }

    /// <summary>
    /// Impression et exportation suivent l'apercu : la langue et les case a cocher
    /// ne s'appliquent qu'au rendu et ne se persistent pas.
    /// </summary>
    private DocumentPayloadDto WithLocalChoices(DocumentPayloadDto payload)
    {
        var local = payload with { Language = DocumentLanguage };
        // A null WorkOrder stays null; otherwise the sheet is copied with ShowCost taken from the
        // checkbox.
        return local with { WorkOrder = payload.WorkOrder is { } sheet ? sheet with { ShowCost = PrintsLaboratoryCost } : null };
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task PrintAsync()
    {
        if (_payload is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Un brouillon local n'a ni numero ni enregistrement : imprime tel quel.
            var documentId = _isLocalPayload ? null : await EnsureEmittedAsync();
            if (!_isLocalPayload && documentId is null)
            {
                return;
            }

            // Rendered after emission, so the PDF carries the number the server just assigned.
            var pdf = _renderer.RenderPdf(WithLocalChoices(_payload), _logo);
            // On failure the dialog stays open with ERR_M05_01, but any emission that already
            // happened stands.
            if (!await _printer.PrintAsync(pdf, SelectedPrinter, Copies))
            {
                ErrorKey = "ERR_M05_01";
                return;
            }

            if (!string.IsNullOrWhiteSpace(SelectedPrinter))
            {
                // The printer is remembered only after a successful print.
                _printer.RememberPrinter(_type, SelectedPrinter);
            }

            if (documentId is { } printedId)
            {
                // Both calls log ApiException instead of throwing it, so Close is reached after
                // every successful print.
                await ArchiveIfNeededAsync(printedId, pdf);
                await RecordOutputAsync(printedId, DocumentOutputKind.Print);
            }
            Close(true);
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogPreviewFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task ExportAsync()
    {
        if (_payload is null)
        {
            return;
        }

        // The file is picked before any busy state or emission, so cancelling the picker emits
        // nothing. The default file name is the number, or else the localized type name.
        var target = _filePicker.PickSaveFile(
            _localization.GetString("Documents_Export_FilterLabel"),
            "*.pdf",
            _payload.Number ?? _localization.GetString($"Documents_Type_{_payload.Type}"));
        if (target is null)
        { return; }

        IsBusy = true;
        try
        {
            var documentId = _isLocalPayload ? null : await EnsureEmittedAsync();
            if (!_isLocalPayload && documentId is null)
            {
                return;
            }

            var pdf = _renderer.RenderPdf(WithLocalChoices(_payload), _logo);
            // The file is written before archiving and recording. An IO or access error sets
            // ERR_M05_04 and skips both, although the document may already be emitted.
            await File.WriteAllBytesAsync(target, pdf);
            if (documentId is { } exportedId)
            {
                await ArchiveIfNeededAsync(exportedId, pdf);
                await RecordOutputAsync(exportedId, DocumentOutputKind.Export);
            }
            // Unlike Print, Export keeps the dialog open and only shows a toast.
            ShowToast("Documents_Toast_Exported");
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogPreviewFailed(ex.StatusCode, ex.ErrorCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorKey = "ERR_M05_04";
            LogExportFailed(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    [RelayCommand]
    private void DismissToast()
    {
        _toastTimer.Stop();
        IsToastVisible = false;
        ToastKey = string.Empty;
    }

    public void Receive(LanguageChangedMessage message)
    {
        // The error text is re-translated from the stored key. Pages are not re-rendered, because
        // the document language is separate from the UI language.
        ErrorText = ErrorKey.Length == 0 ? string.Empty : _localization.GetErrorMessage(ErrorKey);
        RenderTitleOnly();
    }

    private void RenderTitleOnly()
    {
        if (_payload is null)
        {
            return;
        }

        NumberText = string.IsNullOrEmpty(_payload.Number)
            ? _localization.GetString("Documents_Preview_NumberPending")
            : _payload.Number;
        var typeName = _localization.GetString($"Documents_Type_{_payload.Type}");
        TitleText = string.IsNullOrEmpty(_payload.Number) ? typeName : $"{typeName} — {_payload.Number}";
    }

    private async Task<int?> EnsureEmittedAsync()
    {
        // An already emitted payload reuses its id, so a second output never emits twice.
        if (_payload?.DocumentId is { } existing)
        {
            return existing;
        }

        var result = await _documents.EmitAsync(
            new DocumentEmissionRequest(_type, _sourceId, DocumentLanguage, _parameters));
        // The emitted payload replaces the preview, and RenderCurrent refreshes the pages, number
        // and title.
        _payload = result.Payload;
        RenderCurrent();
        return result.DocumentId;
    }

    private async Task ArchiveIfNeededAsync(int documentId, byte[] pdf)
    {
        // Only stock-take reports keep a PDF archive on the server. Archive failures are only
        // logged.
        if (_type != DocumentType.StockTakeReport)
        {
            return;
        }

        try
        {
            await _documents.SaveArchiveAsync(documentId, pdf);
        }
        catch (ApiException ex)
        {
            LogArchiveFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    private async Task RecordOutputAsync(int documentId, DocumentOutputKind kind)
    {
        try
        {
            await _documents.RecordOutputAsync(documentId, kind);
        }
        catch (ApiException ex)
        {
            // La sortie est faite : l'echec de trace ne bloque pas l'action.
            LogOutputNotRecorded(ex.StatusCode, ex.ErrorCode);
        }
    }

    private bool CanOperate() => !IsBusy;

    /// <summary>
    /// Clearing _payload makes later language or checkbox changes render nothing. TrySetResult does
    /// nothing if the task is already completed.
    /// </summary>
    private void Close(bool result)
    {
        _toastTimer.Stop();
        IsToastVisible = false;
        IsOpen = false;
        Pages.Clear();
        _payload = null;
        _completion?.TrySetResult(result);
        _completion = null;
    }

    private void ShowToast(string key)
    {
        ToastKey = key;
        IsToastVisible = true;
        // Stop then Start restarts the countdown, so a repeated export gets the full five seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e) => DismissToast();

    /// <summary>
    /// Changing the language re-renders at once. With no payload loaded, this does nothing.
    /// </summary>
    partial void OnDocumentLanguageChanged(Language value)
    {
        OnPropertyChanged(nameof(IsFrenchDocument));
        OnPropertyChanged(nameof(IsArabicDocument));
        RenderCurrent();
    }

    /// <summary>
    /// Translates when the key is set. Receive translates it again after a UI language change.
    /// </summary>
    partial void OnErrorKeyChanged(string value)
    {
        ErrorText = value.Length == 0 ? string.Empty : _localization.GetErrorMessage(value);
    }

    /// <summary>
    /// The cost checkbox only affects rendering, so the preview is refreshed right away.
    /// </summary>
    partial void OnPrintsLaboratoryCostChanged(bool value) => RenderCurrent();

    [LoggerMessage(EventId = 5201, Level = LogLevel.Warning, Message = "Apercu de document indisponible : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogPreviewFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5202, Level = LogLevel.Debug, Message = "Logo du cabinet indisponible (HTTP {StatusCode}) : repli sur le monogramme.")]
    private partial void LogLogoUnavailable(int statusCode);

    [LoggerMessage(EventId = 5203, Level = LogLevel.Warning, Message = "Archivage du PDF echoue : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogArchiveFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5204, Level = LogLevel.Warning, Message = "Sortie non journalisee : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogOutputNotRecorded(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5205, Level = LogLevel.Warning, Message = "Ecriture du fichier exporte impossible.")]
    private partial void LogExportFailed(Exception exception);
}
