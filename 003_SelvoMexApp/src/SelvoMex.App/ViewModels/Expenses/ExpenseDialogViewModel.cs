/*
 * Runs a dialog for creating or editing one expense through the expenses API. OpenAsync resets the
 * form and loads the categories and suppliers. For an existing expense it then fills the fields
 * from the stored detail; for a new one it asks whether the VAT field applies on the entry date.
 * SaveAsync checks the amounts locally in cents, then creates or updates, closes the dialog,
 * raises Completed and may open a fixed-asset prompt. Attachments are sent to the server one at a
 * time and need an expense id first. Errors are kept as either a server refusal or a local key and
 * are rendered again whenever the language changes.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Threading.Tasks; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using CommunityToolkit.Mvvm.Messaging; using SelvoMex.App.Messages; using SelvoMex.App.Services; using SelvoMex.App.Services.Api; using SelvoMex.App.ViewModels.Common; using SelvoMex.Domain.Abstractions; using SelvoMex.Domain.Contracts.Expenses; using SelvoMex.Domain.Enums; using Microsoft.Extensions.Logging;
namespace SelvoMex.App.ViewModels.Expenses; public sealed partial class ExpenseDialogViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// MaxAttachmentBytes is 10 × 1024 × 1024 = 10,485,760 bytes, compared against the fully read
    /// file. AttachmentExtensions are the filter patterns handed to the file picker.
    /// </summary>
    private const string AmountErrorKey = "ERR_M08_01"; private const string CategoryErrorKey = "ERR_M08_02"; private const string VatErrorKey = "ERR_M08_03"; private const string LockedErrorKey = "ERR_M08_04"; private const string AttachmentTooLargeKey = "ERR_M08_07"; private const string SystemErrorKey = "ERR_SYS_01"; private const int MaxAttachmentBytes = 10 * 1024 * 1024; private const int DefaultAmortisationYears = 5; private const bool DefaultCategoryDeductible = true; private const string PngContentType = "image/png"; private const string JpegContentType = "image/jpeg"; private const string PdfContentType = "application/pdf"; private static readonly string[] AttachmentExtensions = ["*.jpg", "*.jpeg", "*.png", "*.pdf"];
    /// <summary>
    /// _refusal and _localErrorKey are never both set; they are kept rather than the text so
    /// ApplyErrorText can translate again. _attachmentsChanged records uploads and removals not yet
    /// reported through Completed.
    /// </summary>
    private readonly IExpensesApiClient _expenses; private readonly IFilePickerService _filePicker; private readonly LocalizationService _localization; private readonly IClock _clock; private readonly ILogger<ExpenseDialogViewModel> _logger; private int? _expenseId; private bool _isCreating; private long? _fixedAssetThresholdCts; private bool _attachmentsChanged; private ApiException? _refusal; private string? _localErrorKey;
    [ObservableProperty] private bool isOpen; [ObservableProperty] private string titleText; [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotice))] private string noticeText; [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private DateOnly entryDate; [ObservableProperty] private string label; [ObservableProperty] private string pieceRef; [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string amount;
    [ObservableProperty] private string vatDeductible; [ObservableProperty] private bool isVatVisible; [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private ExpenseCategoryOption? selectedCategory;
    [ObservableProperty] private SupplierDto? selectedSupplier; [ObservableProperty] private bool isDeductible; [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddAttachmentCommand)), NotifyCanExecuteChangedFor(nameof(DropAttachmentsCommand))] private bool isFromLab;
    /// <summary>
    /// Read-only mode disables saving, removing attachments and creating suppliers or categories in
    /// one switch.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyCanExecuteChangedFor(nameof(RemoveAttachmentCommand)), NotifyCanExecuteChangedFor(nameof(CreateCategoryCommand)), NotifyCanExecuteChangedFor(nameof(CreateSupplierCommand)), NotifyPropertyChangedFor(nameof(MustSaveBeforeAttaching))] private bool isReadOnly;
    [ObservableProperty] private bool isLocked;
    /// <summary>
    /// AreAttachmentsAvailable is set true only by ApplyDetail, so a new expense cannot take
    /// attachments until it exists on the server (MustSaveBeforeAttaching).
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddAttachmentCommand)), NotifyCanExecuteChangedFor(nameof(DropAttachmentsCommand)), NotifyPropertyChangedFor(nameof(MustSaveBeforeAttaching))] private bool areAttachmentsAvailable;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateSupplierCommand))] private string newSupplierName; [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCategoryCommand))] private string newCategoryName; [ObservableProperty] private bool isFixedAssetOpen; [ObservableProperty] private string fixedAssetMessage; [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmFixedAssetCommand))] private string fixedAssetDuration;

    public ExpenseDialogViewModel(IExpensesApiClient expenses,IFilePickerService filePicker,ISessionService session,LocalizationService localization,IClock clock,IMessenger messenger,ILogger<ExpenseDialogViewModel> logger)
    {
        // Backing fields are assigned directly so every non-nullable string starts empty without
        // going through the generated setters and their notifications.
        Categories=[]; Suppliers=[]; Attachments=[]; titleText=noticeText=label=pieceRef=amount=vatDeductible=newSupplierName=newCategoryName=fixedAssetMessage=fixedAssetDuration=string.Empty;
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(messenger);
        _expenses=expenses; _filePicker=filePicker; _localization=localization; _clock=clock; _logger=logger;
        // Category creation rights are read once from the current user's role and not re-evaluated
        // later. Registering makes Receive run on each LanguageChangedMessage.
        IsCategoryCreationAllowed=session.CurrentUser?.Role==UserRole.Admin; messenger.Register(this); ApplyTexts();
    }

    public event EventHandler? Completed;
    public ObservableCollection<ExpenseCategoryOption> Categories { get; }
    public ObservableCollection<SupplierDto> Suppliers { get; }
    public ObservableCollection<ExpenseAttachmentDto> Attachments { get; }
    public bool HasAttachments=>Attachments.Count>0;
    public bool HasNotice=>NoticeText.Length>0;
    public bool MustSaveBeforeAttaching=>!AreAttachmentsAvailable&&!IsReadOnly;
    public bool IsCategoryCreationAllowed { get; }

    public async Task OpenAsync(int? expenseId)
    {
        // ResetForm runs before ApplyTexts so the title follows the new _isCreating. IsOpen is set
        // before the loads because RefreshVatVisibilityAsync does nothing while the dialog is
        // closed.
        _expenseId=expenseId; _isCreating=!expenseId.HasValue; ResetForm(); ApplyTexts(); IsOpen=true; IsBusy=true;
        // ApplyTexts runs again after ApplyDetail because the notice depends on IsFromLab and
        // IsLocked. On a failed load the dialog stays open and shows the error.
        try { await LoadReferentialsAsync(); if(expenseId is {} id){ ApplyDetail(await _expenses.GetExpenseAsync(id)); ApplyTexts(); } else await RefreshVatVisibilityAsync(); }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    [RelayCommand(CanExecute=nameof(CanSave))]
    private async Task SaveAsync()
    {
        // The amount must parse to a strictly positive number of cents, so "0" or an unparsable
        // text stops here.
        if(!ExpenseText.TryParseAmountCts(Amount,out var amountCts)||amountCts<=0) { ApplyLocalError(AmountErrorKey); return; }
        if(SelectedCategory is not {} category) { ApplyLocalError(CategoryErrorKey); return; }
        var vatCts=0L;
        // VAT is read only when the field is visible and not blank; otherwise vatCts stays 0. A
        // negative or unparsable value is refused.
        if(IsVatVisible&&!string.IsNullOrWhiteSpace(VatDeductible)&&(!ExpenseText.TryParseAmountCts(VatDeductible,out vatCts)||vatCts<0)) { ApplyLocalError(VatErrorKey); return; }
        // VAT may not exceed the total. For example, an amount of 10000 cents with 12000 cents of
        // VAT is rejected.
        if(vatCts>amountCts) { ApplyLocalError(VatErrorKey); return; }
        // OrNull trims the optional texts and sends null for blank ones.
        var request=new SaveExpenseRequest(EntryDate,OrNull(Label),OrNull(PieceRef),amountCts,vatCts,category.Id,SelectedSupplier?.Id,IsDeductible);
        ClearError(); IsBusy=true;
        try
        {
            // The returned id is stored so a later fixed-asset confirmation can refer to a newly
            // created expense. _attachmentsChanged is reset because this Completed already covers
            // those changes.
            var result=_expenseId is {} id?await _expenses.UpdateAsync(id,request):await _expenses.CreateAsync(request); _expenseId=result.Detail.Row.Id; _attachmentsChanged=false; IsOpen=false; Completed?.Invoke(this,EventArgs.Empty);
            // The dialog is already closed when the fixed-asset prompt opens.
            if(result.FixedAssetSuggested) OpenFixedAsset(result.FixedAssetThresholdCts);
        }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    /// <summary>
    /// Only presence is checked here; the parsing and range rules are applied in SaveAsync.
    /// </summary>
    private bool CanSave() => !IsReadOnly&&SelectedCategory is not null&&!string.IsNullOrWhiteSpace(Amount);
    /// <summary>
    /// Attachment changes are already stored on the server, so cancelling still raises Completed
    /// when any were made.
    /// </summary>
    [RelayCommand] private void Cancel(){ IsOpen=false; ClearError(); NotifyAttachmentChanges(); }

    [RelayCommand(CanExecute=nameof(CanAddAttachment))]
    private async Task AddAttachmentAsync()
    {
        // A null path means the picker was dismissed, and nothing happens.
        if(_filePicker.PickFile(_localization.GetString("Expenses_Attachments_Hint"),AttachmentExtensions) is not {} path) return;
        await UploadAsync(path);
    }

    [RelayCommand(CanExecute=nameof(CanDropAttachments))]
    private async Task DropAttachmentsAsync(IReadOnlyList<string>? paths)
    {
        if(paths is null) return;
        // Uploading stops at the first failure, so the remaining files are skipped and that
        // failure's message stays visible.
        foreach(var path in paths) if(!await UploadAsync(path)) break;
    }

    private bool CanAddAttachment()=>AreAttachmentsAvailable&&!IsFromLab;
    /// <summary>
    /// The paths argument is ignored; dropping follows the same rule as adding.
    /// </summary>
    private bool CanDropAttachments(IReadOnlyList<string>? paths)=>CanAddAttachment();

    [RelayCommand]
    private async Task OpenAttachmentAsync(ExpenseAttachmentDto? attachment)
    {
        if(attachment is null) return; ClearError(); IsBusy=true;
        try
        {
            var content=await _expenses.GetAttachmentAsync(attachment.Id);
            // A null body is shown as a system error. The finally block still clears IsBusy after
            // this return.
            if(content is null) { ApplyLocalError(SystemErrorKey); return; }
            // The bytes are written to a temp file and opened through the shell so the associated
            // application shows them. The using only disposes the returned process handle.
            if(await WriteTempFileAsync(attachment,content) is {} filePath) using(Process.Start(new ProcessStartInfo(filePath){UseShellExecute=true})) { }
        }
        catch(ApiException exception){ ApplyApiError(exception); }
        catch(System.ComponentModel.Win32Exception exception)
        {
            // Shell launch failures are logged with the attachment's file name and shown as a
            // generic system error.
            var fileName=attachment.FileName;
            LogAttachmentUnavailable(exception,fileName);
            ApplyLocalError(SystemErrorKey);
        }
        finally { IsBusy=false; }
    }

    [RelayCommand(CanExecute=nameof(CanRemoveAttachment))]
    private async Task RemoveAttachmentAsync(ExpenseAttachmentDto? attachment)
    {
        if(attachment is null) return; ClearError(); IsBusy=true;
        // The attachment is removed locally only after the server deletion succeeds, so a failure
        // leaves the list unchanged.
        try { await _expenses.DeleteAttachmentAsync(attachment.Id); Attachments.Remove(attachment); _attachmentsChanged=true; OnPropertyChanged(nameof(HasAttachments)); }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    private bool CanRemoveAttachment(ExpenseAttachmentDto? attachment)=>attachment is not null&&!IsReadOnly;

    [RelayCommand(CanExecute=nameof(CanCreateSupplier))]
    private async Task CreateSupplierAsync()
    {
        // CanCreateSupplier guarantees the name is not blank, so the trimmed name is never empty.
        var name=NewSupplierName.Trim(); ClearError(); IsBusy=true;
        // The new supplier is added and selected, and the input is cleared, only on success.
        try { var supplier=await _expenses.CreateSupplierAsync(new SaveSupplierRequest(name,null,null,null)); Suppliers.Add(supplier); SelectedSupplier=supplier; NewSupplierName=string.Empty; }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    private bool CanCreateSupplier()=>!IsReadOnly&&!string.IsNullOrWhiteSpace(NewSupplierName);

    [RelayCommand(CanExecute=nameof(CanCreateCategory))]
    private async Task CreateCategoryAsync()
    {
        var name=NewCategoryName.Trim(); ClearError(); IsBusy=true;
        // The same trimmed name fills both name arguments, and the category is created deductible.
        // It is selected at once, which sets IsDeductible when creating.
        try { var category=await _expenses.CreateCategoryAsync(new SaveExpenseCategoryRequest(name,name,DefaultCategoryDeductible)); var option=ExpenseCategoryOption.From(_localization,category); Categories.Add(option); SelectedCategory=option; NewCategoryName=string.Empty; }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    /// <summary>
    /// Besides a non-blank name and an editable form, this also requires the role-based permission
    /// fixed in the constructor.
    /// </summary>
    private bool CanCreateCategory()=>IsCategoryCreationAllowed&&!IsReadOnly&&!string.IsNullOrWhiteSpace(NewCategoryName);

    [RelayCommand(CanExecute=nameof(CanConfirmFixedAsset))]
    private async Task ConfirmFixedAssetAsync()
    {
        // Conditions are checked again here, since the duration text could change between the
        // CanExecute check and the call.
        if(_expenseId is not {} expenseId||!TryParseYears(FixedAssetDuration,out var years)) return;
        ClearError(); IsBusy=true;
        // Completed is raised again so listeners can refresh after the fixed asset is created.
        try { await _expenses.CreateFixedAssetAsync(new CreateFixedAssetRequest(expenseId,years)); LogFixedAssetCreated(expenseId,years); IsFixedAssetOpen=false; Completed?.Invoke(this,EventArgs.Empty); }
        catch(ApiException exception){ ApplyApiError(exception); } finally { IsBusy=false; }
    }

    /// <summary>
    /// The duration must parse in the current culture to a positive integer: "5" enables the
    /// command; "0", "-2" or "abc" disable it.
    /// </summary>
    private bool CanConfirmFixedAsset()=>_expenseId.HasValue&&TryParseYears(FixedAssetDuration,out _);
    [RelayCommand] private void DeclineFixedAsset(){ IsFixedAssetOpen=false; ClearError(); }

    /// <summary>
    /// The task is discarded; RefreshVatVisibilityAsync handles API failures itself and skips the
    /// call unless a new expense is open.
    /// </summary>
    partial void OnEntryDateChanged(DateOnly value) => _ = RefreshVatVisibilityAsync();
    /// <summary>
    /// Only new expenses take the category's default deductibility, so ApplyDetail selecting a
    /// category does not overwrite the stored flag.
    /// </summary>
    partial void OnSelectedCategoryChanged(ExpenseCategoryOption? value) { if(_isCreating&&value is not null) IsDeductible=value.IsDeductibleByDefault; }

    private async Task LoadReferentialsAsync()
    {
        // Both lists are replaced on every open, so entries from an earlier session do not remain.
        var categories=await _expenses.GetCategoriesAsync(false); Categories.Clear(); foreach(var category in categories) Categories.Add(ExpenseCategoryOption.From(_localization,category));
        var suppliers=await _expenses.GetSuppliersAsync(false); Suppliers.Clear(); foreach(var supplier in suppliers) Suppliers.Add(supplier);
    }

    private async Task RefreshVatVisibilityAsync()
    {
        // The requested date is captured so a late answer can be recognised as stale.
        if(!_isCreating||!IsOpen) return; var requested=EntryDate; bool visible;
        try { visible=await _expenses.IsVatDeductibleVisibleAsync(requested); }
        catch(ApiException exception) { visible=false; LogApiCallFailed(exception.StatusCode,exception.ErrorCode); }
        // If the date changed during the call, this answer is dropped and the newer call decides.
        // Hiding the field also clears its text.
        if(requested!=EntryDate) return; IsVatVisible=visible; if(!visible) VatDeductible=string.Empty;
    }

    private void ApplyDetail(ExpenseDetailDto detail)
    {
        // Stored amounts are in cents and turned into display text by ExpenseText.FormatAmount.
        var row=detail.Row; _expenseId=row.Id; EntryDate=row.EntryDate; Label=row.Label??string.Empty; PieceRef=row.PieceRef??string.Empty; Amount=ExpenseText.FormatAmount(row.AmountTtcCts);
        // A zero VAT amount is shown as an empty field rather than a formatted zero.
        IsVatVisible=detail.IsVatVisible; VatDeductible=detail.IsVatVisible&&row.VatDeductibleCts!=0?ExpenseText.FormatAmount(row.VatDeductibleCts):string.Empty;
        // Lab-sourced or locked expenses become read-only. Category and supplier resolution may
        // add placeholder entries to the lists.
        IsDeductible=row.IsDeductible; IsFromLab=row.IsFromLab; IsLocked=row.IsLocked; IsReadOnly=row.IsFromLab||row.IsLocked; SelectedCategory=ResolveCategory(row); SelectedSupplier=ResolveSupplier(row);
        Attachments.Clear(); foreach(var attachment in detail.Attachments) Attachments.Add(attachment); OnPropertyChanged(nameof(HasAttachments)); AreAttachmentsAvailable=true;
    }

    private ExpenseCategoryOption ResolveCategory(ExpenseRowDto row)
    {
        if(Categories.FirstOrDefault(option=>option.Id==row.CategoryId) is {} existing) return existing;
        // A category missing from the loaded list gets a retired option appended so the stored
        // choice can still be shown and saved.
        var retired=ExpenseCategoryOption.Retired(row.CategoryId,row.CategoryLabel); Categories.Add(retired); return retired;
    }

    private SupplierDto? ResolveSupplier(ExpenseRowDto row)
    {
        if(row.SupplierId is not {} supplierId) return null;
        if(Suppliers.FirstOrDefault(supplier=>supplier.Id==supplierId) is {} existing) return existing;
        // A supplier missing from the list is added as a placeholder built from the row's id and
        // name, with the remaining fields empty, false or zero.
        var retired=new SupplierDto(supplierId,row.SupplierName??string.Empty,null,null,null,false,0); Suppliers.Add(retired); return retired;
    }

    private void ResetForm()
    {
        EntryDate=_clock.Today; Label=PieceRef=Amount=VatDeductible=NewSupplierName=NewCategoryName=string.Empty; IsVatVisible=IsDeductible=IsFromLab=IsLocked=IsReadOnly=false; SelectedCategory=null; SelectedSupplier=null; Attachments.Clear(); OnPropertyChanged(nameof(HasAttachments));
        // The threshold and pending attachment flag are cleared so no state carries over from the
        // previous expense.
        AreAttachmentsAvailable=false; IsFixedAssetOpen=false; FixedAssetDuration=string.Empty; _fixedAssetThresholdCts=null; _attachmentsChanged=false; ClearError();
    }

    private async Task<bool> UploadAsync(string path)
    {
        // The whole file is read before the size check. Read and permission failures are logged by
        // file name only.
        byte[] content; try { content=await File.ReadAllBytesAsync(path); } catch(IOException exception) { var fileName=Path.GetFileName(path); LogAttachmentUnavailable(exception,fileName); ApplyLocalError(SystemErrorKey); return false; }
        catch(UnauthorizedAccessException exception) { var fileName=Path.GetFileName(path); LogAttachmentUnavailable(exception,fileName); ApplyLocalError(SystemErrorKey); return false; }
        if(content.Length>MaxAttachmentBytes) { ApplyLocalError(AttachmentTooLargeKey); return false; }
        // Without an expense id the upload quietly fails. The commands are disabled in that case
        // anyway.
        if(_expenseId is not {} expenseId) return false; ClearError(); IsBusy=true;
        // Only the file name is sent, never the local path.
        try { var attachment=await _expenses.UploadAttachmentAsync(expenseId,content,Path.GetFileName(path)); Attachments.Add(attachment); _attachmentsChanged=true; OnPropertyChanged(nameof(HasAttachments)); return true; }
        catch(ApiException exception){ ApplyApiError(exception); return false; } finally { IsBusy=false; }
    }

    private async Task<string?> WriteTempFileAsync(ExpenseAttachmentDto attachment,byte[] content)
    {
        // The temp file's extension comes from the MIME type, and an unknown type is refused as a
        // system error.
        string? extension=attachment.MimeType switch{PdfContentType=>".pdf",PngContentType=>".png",JpegContentType=>".jpg",_=>null};
        if(extension is null) { ApplyLocalError(SystemErrorKey); return null; }
        // Files are named by attachment id, so opening the same attachment again overwrites the
        // earlier copy.
        try { var directory=Path.Combine(Path.GetTempPath(),"SelvoMex","Expenses"); Directory.CreateDirectory(directory); var fileName=attachment.Id.ToString(CultureInfo.InvariantCulture)+extension; var path=Path.Combine(directory,fileName); await File.WriteAllBytesAsync(path,content); return path; }
        catch(IOException exception) { var fileName=attachment.FileName; LogAttachmentUnavailable(exception,fileName); ApplyLocalError(SystemErrorKey); return null; }
        catch(UnauthorizedAccessException exception) { var fileName=attachment.FileName; LogAttachmentUnavailable(exception,fileName); ApplyLocalError(SystemErrorKey); return null; }
    }

    private void OpenFixedAsset(long thresholdCts)
    {
        _fixedAssetThresholdCts=thresholdCts;
        // The default duration of 5 years is written in the current culture, matching how
        // TryParseYears reads it back.
        FixedAssetDuration=DefaultAmortisationYears.ToString(CultureInfo.CurrentCulture);
        ApplyTexts(); IsFixedAssetOpen=true;
    }

    private void ApplyTexts()
    {
        TitleText=_localization.GetString(_isCreating?"Expenses_Entry_CreateTitle":"Expenses_Entry_EditTitle");
        // The lab notice takes precedence over the locked message; otherwise the notice is empty
        // and HasNotice is false.
        NoticeText=IsFromLab?_localization.GetString("Expenses_Entry_LabNotice"):IsLocked?_localization.GetErrorMessage(LockedErrorKey):string.Empty;
        // The fixed-asset message is built only once a threshold has been stored by
        // OpenFixedAsset.
        FixedAssetMessage=_fixedAssetThresholdCts is {} threshold?_localization.GetFormattedString("Expenses_FixedAsset_Message",ExpenseText.FormatAmountDa(_localization,threshold)):string.Empty;
        ApplyErrorText();
    }

    /// <summary>
    /// Completed is raised at most once per batch of attachment changes, because the flag is
    /// cleared first.
    /// </summary>
    private void NotifyAttachmentChanges(){ if(!_attachmentsChanged) return; _attachmentsChanged=false; Completed?.Invoke(this,EventArgs.Empty); }
    private void ApplyApiError(ApiException exception) { _refusal=exception; _localErrorKey=null; ApplyErrorText(); LogApiCallFailed(exception.StatusCode,exception.ErrorCode); }
    private void ApplyLocalError(string errorKey) { _refusal=null; _localErrorKey=errorKey; ApplyErrorText(); }
    private void ClearError() { _refusal=null; _localErrorKey=null; ApplyErrorText(); }
    /// <summary>
    /// A server refusal wins over a local key, and ErrorMessage becomes null when neither is set.
    /// </summary>
    private void ApplyErrorText() => ErrorMessage=_refusal is {} refusal?ExpenseText.ResolveError(_localization,refusal):_localErrorKey is { } key?_localization.GetErrorMessage(key):null;

    /// <summary>
    /// Category labels are translated again in place before the dialog texts and the current error
    /// are rebuilt.
    /// </summary>
    public void Receive(LanguageChangedMessage message) { foreach(var option in Categories) option.ApplyLabels(_localization); ApplyTexts(); }
    private static string? OrNull(string? value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
    /// <summary>
    /// Only strictly positive integers count as a valid number of years.
    /// </summary>
    private static bool TryParseYears(string text,out int years)=>int.TryParse(text,NumberStyles.Integer,CultureInfo.CurrentCulture,out years)&&years>0;

    /// <summary>
    /// These logging methods are source-generated from their LoggerMessage attributes, with the
    /// placeholders filled from the matching parameters.
    /// </summary>
    [LoggerMessage(EventId=4803,Level=LogLevel.Warning,Message="Fiche dépense refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode,string errorCode);

    [LoggerMessage(EventId=4804,Level=LogLevel.Warning,Message="Justificatif inaccessible sur le poste : {FileName}")]
    private partial void LogAttachmentUnavailable(Exception exception,string fileName);

    [LoggerMessage(EventId=4805,Level=LogLevel.Information,Message="Immobilisation créée : dépense {ExpenseId} sur {DurationYears} an(s)")]
    private partial void LogFixedAssetCreated(int expenseId,int durationYears);
}
