using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Imports one or several files into the dossier's <em>Images</em> collection.
///
/// <para><b>Clipboard paste</b> — <c>AddFiles</c> accepts any path list, so a capture
/// taken outside the application lands here exactly like a picked file.</para>
///
/// <para><b>Failures</b> — per-file errors are carried by the rows (<see cref="ImageImportEntry"/>);
/// code <c>ERR_M11_08</c> is shown as a banner when no image type is selected.</para>
///
/// <para><b>Nothing stored here:</b> the files transit through <see cref="IImagesApiClient"/>; the
/// application keeps only the file paths.</para>
/// </summary>
public sealed partial class ImageImportViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>File size ceiling ERR_M11_02 (50 MB) — checked on the client before the upload.</summary>
    private const long MaxFileBytes = 50L * 1024L * 1024L;

    /// <summary>
    /// This must stay in step with MaxFileBytes: 50 × 1024 × 1024 = 52,428,800 bytes.
    /// </summary>
    private const int MaxFileMegabytes = 50;

    /// <summary>
    /// It is dereferenced with ! in OpenAsync and ImportOneAsync, so it must be set before either
    /// runs.
    /// </summary>
    private readonly IImagesApiClient? _images;
    private readonly IFilePickerService _filePicker;
    private readonly IClock _clock;
    private readonly LocalizationService _localization;
    private readonly ILogger<ImageImportViewModel> _logger;
    private int _patientId;
    private ApiException? _refusal;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private ObservableCollection<ImageImportEntry> _files = new();
    [ObservableProperty] private ObservableCollection<ImageTypeOption> _typeOptions = new();
    [ObservableProperty] private ImageTypeOption? _selectedType;
    [ObservableProperty] private DateOnly _capturedDate;
    [ObservableProperty] private string _toothNumber = string.Empty;
    [ObservableProperty] private ObservableCollection<ImagingConsultationOptionDto> _consultations = new();
    [ObservableProperty] private ImagingConsultationOptionDto? _selectedConsultation;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand), nameof(AddFilesCommand))]
    private bool _isImporting;
    [ObservableProperty] private string? _errorMessage;

    public ImageImportViewModel(IImagesApiClient? images, IFilePickerService filePicker,
        IClock clock, LocalizationService localization,
        IMessenger messenger, ILogger<ImageImportViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(filePicker);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _images = images;
        _filePicker = filePicker;
        _clock = clock;
        _localization = localization;
        _logger = logger;
        _capturedDate = clock.Today;

        var options = new ObservableCollection<ImageTypeOption>();
        foreach (var o in ImageTypeOption.CreateDefaults(localization)) options.Add(o);
        _typeOptions = options;
        // CreateDefaults must return at least one option, otherwise the indexing throws.
        _selectedType = _typeOptions[0];

        messenger.Register<ImageImportViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Raised once at least one file has been imported so the dossier can refresh.
    /// </summary>
    public event EventHandler<ImagingCompletedEventArgs>? Completed;

    /// <summary>Opens the window for the dossier <paramref name="patientId"/>.</summary>
    public async Task OpenAsync(int patientId)
    {
        _patientId = patientId;
        _refusal = null;
        Files = new ObservableCollection<ImageImportEntry>();
        CapturedDate = _clock.Today;
        ToothNumber = string.Empty;
        Notes = string.Empty;
        SelectedType = TypeOptions.FirstOrDefault();
        SelectedConsultation = null;
        Consultations = new ObservableCollection<ImagingConsultationOptionDto>();
        ErrorMessage = null;
        IsImporting = false;
        IsOpen = true;

        // A failed consultation load is only logged. The window stays open with an empty
        // consultation list.
        try
        {
            var options = new ObservableCollection<ImagingConsultationOptionDto>();
            foreach (var option in await _images!.GetConsultationOptionsAsync(patientId))
                options.Add(option);
            Consultations = options;
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    /// <summary>
    /// Opens the window with <paramref name="paths"/> pre-filled (e.g. captures pasted from the clipboard).
    /// </summary>
    public async Task OpenAsync(int patientId, IEnumerable<string> paths)
    {
        await OpenAsync(patientId);
        AddFiles(paths);
    }

    /// <summary>
    /// Files changes do not notify this by themselves. AddFiles and RemoveFile raise it explicitly.
    /// </summary>
    public bool CanImport => !IsImporting && Files.Count > 0;

    /// <summary>Binding = absence of file (AUI-M11-17).</summary>
    public bool HasNoFile => Files.Count == 0;

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand(CanExecute = nameof(CanAddFiles))]
    private void AddFiles() =>
        AddFiles(_filePicker.PickFiles(
            _localization.GetString("Imaging_Import_PickerFilter"), ["*.jpg", "*.jpeg", "*.png"]));

    private bool CanAddFiles() => !IsImporting;

    [RelayCommand]
    private void RemoveFile(ImageImportEntry? entry)
    {
        if (entry is null || IsImporting) return;
        Files.Remove(entry);
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(HasNoFile));
        ImportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        if (SelectedType is not { } type)
        {
            // The "Type" list is empty — no import possible.
            ErrorMessage = _localization.GetErrorMessage("ERR_M11_08");
            return;
        }

        IsImporting = true;
        ErrorMessage = null;
        _refusal = null;

        // One request is shared by every file: the same type, date, tooth, consultation and notes.
        var request = new ImportPatientImageRequest(
            type.Type,
            CapturedDate,
            ParsedTooth(),
            SelectedConsultation?.Id,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

        var imported = 0;
        try
        {
            // The snapshot skips rows already done, so a second run resends only the failed or
            // pending files. IsImporting blocks adding and removing files meanwhile.
            foreach (var entry in Files.Where(f => !f.IsDone).ToList())
            {
                if (await ImportOneAsync(entry, request)) imported++;
            }
        }
        finally
        {
            // The flag is reset even if an unhandled exception leaves the loop.
            IsImporting = false;
        }

        if (imported > 0)
        {
            LogImported(_patientId, imported);
            Completed?.Invoke(this, ImagingCompletedEventArgs.None);
        }

        // The window has nothing left to say once every file has been sent.
        if (Files.All(f => f.IsDone)) IsOpen = false;
    }

    /// <summary>Imports a file and hands over its verdict to the row. True when imported.</summary>
    private async Task<bool> ImportOneAsync(ImageImportEntry entry, ImportPatientImageRequest request)
    {
        entry.BeginTransfer(_localization);
        try
        {
            // Existence and size are checked before the file is opened.
            var size = new FileInfo(entry.FullPath);
            if (!size.Exists)
            {
                // Removed or moved since the drop.
                entry.Fail(_localization.GetErrorMessage("ERR_M11_06"));
                return false;
            }

            // The comparison is strict, so a file of exactly 50 MB is accepted.
            if (size.Length > MaxFileBytes)
            {
                entry.Fail(_localization.GetFormattedErrorMessage("ERR_M11_02", MaxFileMegabytes));
                return false;
            }

            // The file is disposed on every outcome, completion included.
            await using var stream = new FileStream(entry.FullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 81920, useAsync: true);
            var result = await _images!.ImportAsync(_patientId, stream, request);
            // A duplicate still counts as imported and carries a warning instead of an error.
            entry.Succeed(_localization,
                result.IsDuplicate ? _localization.GetErrorMessage("AVT_M11_05") : null);
            return true;
        }
        catch (ApiException ex)
        {
            // ERR_M11_* refusals → coded message (AUI-M11-21); anything else stays generic.
            _refusal = ex;
            // _refusal keeps the last API refusal so Receive can translate it again after a
            // language change.
            entry.Fail(ImagingText.ResolveError(_localization, ex));
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return false;
        }
        catch (IOException)
        {
            entry.Fail(_localization.GetErrorMessage("ERR_M11_06"));
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            entry.Fail(_localization.GetErrorMessage("ERR_M11_06"));
            return false;
        }
    }

    /// <summary>Deduplicates the paths before adding them.</summary>
    private void AddFiles(IEnumerable<string>? paths)
    {
        // A null list is ignored, and no notification is raised.
        if (paths is null) return;
        foreach (var path in paths)
        {
            // Paths are compared case-insensitively. A repeat within the same list is also
            // skipped, since each path is added before the next one is checked.
            if (Files.Any(f => string.Equals(f.FullPath, path, StringComparison.OrdinalIgnoreCase))) continue;
            Files.Add(ImageImportEntry.From(path));
        }

        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(HasNoFile));
        ImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The tooth entered as a number; null when empty or not positive.</summary>
    private int? ParsedTooth() =>
        int.TryParse(ToothNumber.Trim(), System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
            ? value : null;

    /// <summary>Labels of the import types are reloaded when the language changes (AUI-M11-09).</summary>
    public void Receive(LanguageChangedMessage message)
    {
        // Options are relabelled in place, so SelectedType keeps pointing to the same object.
        foreach (var option in TypeOptions) option.ApplyLabels(_localization);

        // The last refusal is translated again so the banner follows the language.
        if (_refusal is { } refusal) ErrorMessage = ImagingText.ResolveError(_localization, refusal);
    }

    [LoggerMessage(EventId = 5111, Level = LogLevel.Warning,
        Message = "Import d'image refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 5112, Level = LogLevel.Information,
        Message = "{Count} image(s) importée(s) dans le dossier {PatientId}")]
    private partial void LogImported(int patientId, int count);
}
