/*
 * Runs a paged, filterable image gallery for one patient file and turns user actions into API
 * calls or host events. Attach picks the patient and resets all state, and every load goes through
 * LoadPageAsync, which does nothing until a positive patient ID is attached. LoadPageAsync fetches
 * one page with the current filters, rebuilds the tiles through ApplyPage, then fills thumbnails
 * with at most four fetches at a time. Starting another load cancels the thumbnails still pending.
 * The selection is keyed by image ID and survives page changes, and it drives both the compare
 * command and the footer counts. Import, drop, viewer and comparison requests are only raised as
 * events for the host window.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Imaging;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>Galerie d'imagerie d'un dossier patient (US-M11-012).</summary>
public sealed partial class PatientImagingViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>, IDisposable
{
    /// <summary>
    /// Rows requested per page; PageCount divides TotalCount by this value.
    /// </summary>
    internal const int PageSize = 60;
    /// <summary>
    /// Upper bound on thumbnail fetch-and-decode operations running at once in FillThumbnailsAsync.
    /// </summary>
    private const int ThumbnailConcurrency = 4;

    private readonly IImagesApiClient _images;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<PatientImagingViewModel> _logger;
    /// <summary>
    /// Selected rows by image ID, across all pages, so a selection made on one page is kept after
    /// moving to another.
    /// </summary>
    private readonly Dictionary<int, PatientImageRowDto> _selection = [];
    /// <summary>
    /// Rows of the page currently shown, replaced on each ApplyPage and exposed as CurrentStrip.
    /// </summary>
    private readonly List<PatientImageRowDto> _rows = [];

    private int _patientId;
    /// <summary>
    /// Cancels the thumbnail fill of the current page; null when no fill is running.
    /// </summary>
    private CancellationTokenSource? _thumbnailLoad;
    /// <summary>
    /// Tile waiting for the user to confirm deletion; set by RequestDelete and cleared on cancel or
    /// on success.
    /// </summary>
    private PatientImageTile? _pendingDeletion;
    /// <summary>
    /// Raised while ApplyPage restores tile checkmarks, so OnSelectionChanged ignores those
    /// changes.
    /// </summary>
    private bool _isApplyingPage;

    /// <summary>Demande d'import d'un fichier (traitée par la fenêtre hôte).</summary>
    public event EventHandler<int>? ImportRequested;

    /// <summary>Fichiers déposés sur la galerie, avec l'ID du dossier.</summary>
    public event EventHandler<(int PatientId, IReadOnlyList<string> Paths)>? DropRequested;

    /// <summary>Demande d'ouverture du visualiseur sur une image (US-M11-014).</summary>
    public event EventHandler<int>? ViewerRequested;

    /// <summary>Demande de comparaison de deux images (US-M11-017).</summary>
    public event EventHandler<(PatientImageRowDto Left, PatientImageRowDto Right)>? ComparisonRequested;

    [ObservableProperty]
    private ObservableCollection<PatientImageTile> tiles = [];

    [ObservableProperty]
    private ObservableCollection<ImageTypeChip> typeFilters = [];

    [ObservableProperty] private DateOnly? fromDate;
    [ObservableProperty] private DateOnly? toDate;
    [ObservableProperty] private string toothFilter = string.Empty;

    [ObservableProperty]
    private bool showDeleted;

    [ObservableProperty]
    private bool isDeleteConfirmationOpen;

    [ObservableProperty]
    private string deleteConfirmationText = string.Empty;

    /// <summary>
    /// Changing the page raises change notifications for both navigation flags; ApplyPage also
    /// refreshes the command states after a load.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreviousPage))]
    [NotifyPropertyChangedFor(nameof(HasNextPage))]
    private int page = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyPropertyChangedFor(nameof(HasPreviousPage))]
    [NotifyPropertyChangedFor(nameof(HasNextPage))]
    private int totalCount;

    [ObservableProperty]
    private string footerText = string.Empty;

    [ObservableProperty]
    private bool isEmpty = true;

    [ObservableProperty]
    private bool isAdmin;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private ObservableCollection<ImagingConsultationOptionDto> consultations = [];

    public PatientImagingViewModel(
        IImagesApiClient images,
        LocalizationService localization,
        ISessionService session,
        IMessenger messenger,
        ILogger<PatientImagingViewModel> logger)
    {
        // images and logger are stored without a null check.
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(messenger);

        _images = images;
        _localization = localization;
        _session = session;
        _logger = logger;

        var chips = new ObservableCollection<ImageTypeChip>();
        foreach (var chip in ImageTypeChip.CreateDefaults(localization))
        {
            chips.Add(chip);
        }

        TypeFilters = chips;
        // The static lambda captures nothing and forwards to Receive through the recipient
        // argument.
        messenger.Register<PatientImagingViewModel, LanguageChangedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
    }

    public string PageText => PageCount > 1
        ? _localization.GetFormattedString(
            "Imaging_Page",
            ImagingText.FormatCount(Page),
            ImagingText.FormatCount(PageCount))
        : string.Empty;

    /// <summary>
    /// Rounds up with integer division and shows at least one page. For example, 121 rows give 120
    /// / 60 + 1 = 3 pages, 120 rows give 2 pages, and 0 rows give 1 page.
    /// </summary>
    public int PageCount => TotalCount == 0
        ? 1
        : (TotalCount - 1) / PageSize + 1;

    public bool HasPreviousPage => Page > 1;

    public bool HasNextPage => Page < PageCount;

    /// <summary>
    /// Comparison needs exactly two selected images, whichever pages they are on.
    /// </summary>
    public bool CanCompare => _selection.Count == 2;

    /// <summary>Lignes de la page courante, pour la bande du visualiseur.</summary>
    public IReadOnlyList<PatientImageRowDto> CurrentStrip => _rows;

    /// <summary>
    /// Attaching the same patient again keeps the current page, filters and selection. A new
    /// patient clears the rows, selection and consultation options so they are fetched again. This
    /// method loads nothing itself; a later load command fetches the first page.
    /// </summary>
    public void Attach(int patientId)
    {
        if (_patientId == patientId)
        {
            return;
        }

        _patientId = patientId;
        _selection.Clear();
        _rows.Clear();
        Consultations = [];
        Page = 1;
        Tiles = [];
        TotalCount = 0;
        IsEmpty = true;
        ErrorMessage = null;
        ApplyFooter();
    }

    /// <summary>
    /// Toggling deleted images changes the result set, so the view goes back to page 1 and reloads
    /// without awaiting the load.
    /// </summary>
    partial void OnShowDeletedChanged(bool value)
    {
        Page = 1;
        _ = LoadPageAsync();
    }

    [RelayCommand]
    private Task LoadAsync() => LoadPageAsync();

    /// <summary>
    /// Only stops thumbnail loading; the tiles and the selection stay as they are.
    /// </summary>
    [RelayCommand]
    private void Unload() => CancelThumbnails();

    public void Dispose() => CancelThumbnails();

    [RelayCommand]
    private void Import() => ImportRequested?.Invoke(this, _patientId);

    [RelayCommand]
    private void DropFiles(IReadOnlyList<string>? paths)
    {
        if (paths is { Count: > 0 })
        {
            DropRequested?.Invoke(this, (_patientId, paths));
        }
    }

    [RelayCommand]
    private void OpenViewer(PatientImageTile? tile)
    {
        if (tile is not null)
        {
            ViewerRequested?.Invoke(this, tile.Id);
        }
    }

    /// <summary>
    /// Deleted tiles cannot be deleted again. The prompt text is built from the tile's type and
    /// date labels.
    /// </summary>
    [RelayCommand]
    private void RequestDelete(PatientImageTile? tile)
    {
        if (tile is null || tile.IsDeleted)
        {
            return;
        }

        _pendingDeletion = tile;
        DeleteConfirmationText = _localization.GetFormattedString(
            "Imaging_Delete_Message", tile.TypeText, tile.DateText);
        IsDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        _pendingDeletion = null;
        IsDeleteConfirmationOpen = false;
    }

    /// <summary>
    /// The page is reloaded only after the API delete succeeds. On an ApiException the dialog stays
    /// open and the pending tile is kept, so the user can confirm again.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (_pendingDeletion is not { } tile)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _images.DeleteAsync(tile.Id);
            LogDeletedFromGallery(tile.Id);
            IsDeleteConfirmationOpen = false;
            _pendingDeletion = null;
            // Drops the deleted image from the selection so CanCompare and the footer stop
            // counting it.
            ForgetSelection(tile.Id);
            // Steps back one page when the deleted tile was the only one on a page past the first
            // and deleted images are not being listed. For example, a single tile on page 3 leads
            // to a reload of page 2.
            if (Tiles.Count == 1 && Page > 1 && !(ShowDeleted && IsAdmin))
            {
                Page--;
            }

            await LoadPageAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = ImagingText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCompare))]
    private void Compare()
    {
        // Exactly two entries are expected here because CanExecute requires _selection.Count == 2.
        var pair = _selection.Values.Take(2).ToArray();
        if (pair.Length == 2)
        {
            ComparisonRequested?.Invoke(this, (pair[0], pair[1]));
        }
    }

    [RelayCommand]
    private Task SelectTypeAsync(ImageTypeChip? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }

        // Single choice: only the clicked chip stays selected, compared by reference.
        foreach (var item in TypeFilters)
        {
            item.IsSelected = ReferenceEquals(item, chip);
        }

        Page = 1;
        return LoadPageAsync();
    }

    [RelayCommand]
    private Task ApplyFiltersAsync()
    {
        Page = 1;
        return LoadPageAsync();
    }

    [RelayCommand]
    private Task ClearFiltersAsync()
    {
        foreach (var item in TypeFilters)
        {
            // Selects back the chip whose Type is null, which SelectedType turns into no type
            // filter.
            item.IsSelected = item.Type is null;
        }

        ToothFilter = string.Empty;
        FromDate = null;
        ToDate = null;
        Page = 1;
        return LoadPageAsync();
    }

    /// <summary>
    /// CanExecute follows HasPreviousPage, and ApplyPage refreshes it after each load.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPreviousPage))]
    private Task PreviousPageAsync()
    {
        Page--;
        return LoadPageAsync();
    }

    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private Task NextPageAsync()
    {
        Page++;
        return LoadPageAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadPageAsync();

    /// <summary>
    /// Retries one tile outside the page's cancellation token, so a later page load does not stop
    /// it.
    /// </summary>
    [RelayCommand]
    private async Task RetryThumbnailAsync(PatientImageTile? tile)
    {
        if (tile is null)
        {
            return;
        }

        await LoadThumbnailAsync(tile, CancellationToken.None);
    }

    private async Task LoadPageAsync()
    {
        if (_patientId <= 0)
        {
            return;
        }

        // Stops the previous page's thumbnail fill before the tiles are replaced.
        CancelThumbnails();
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var list = await _images.GetGalleryAsync(
                _patientId,
                SelectedType(),
                ParsedTooth(),
                FromDate,
                ToDate,
                ShowDeleted && IsAdmin,
                Page,
                PageSize);
            ApplyPage(list);
            LogGalleryLoaded(_patientId, list.Rows.Count, list.TotalCount);

            // Consultation options are fetched once per patient. If the API returns an empty list,
            // Consultations stays empty and the next load asks again.
            if (Consultations.Count == 0)
            {
                var options = new ObservableCollection<ImagingConsultationOptionDto>();
                foreach (var option in await _images.GetConsultationOptionsAsync(_patientId))
                {
                    options.Add(option);
                }

                Consultations = options;
            }
        }
        catch (ApiException ex)
        {
            ErrorMessage = ImagingText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // After an error no thumbnail token is created, so no fill runs for the page that
            // failed.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The fill runs after IsBusy is cleared, so the busy state covers only the list request.
        _thumbnailLoad = new CancellationTokenSource();
        await FillThumbnailsAsync(_thumbnailLoad.Token);
    }

    private void ApplyPage(PatientImageListDto list)
    {
        // New tiles are created with OnSelectionChanged as their callback. Setting IsSelected on
        // them below may call back, and the flag makes those calls return early so restoring
        // checkmarks cannot change _selection.
        _isApplyingPage = true;
        try
        {
            _rows.Clear();
            _rows.AddRange(list.Rows);

            var tiles = list.Rows
                .Select(row => PatientImageTile.From(_localization, row, OnSelectionChanged))
                .ToList();

            var collection = new ObservableCollection<PatientImageTile>();
            foreach (var tile in tiles)
            {
                collection.Add(tile);
            }

            Tiles = collection;
            TotalCount = list.TotalCount;
            IsEmpty = list.TotalCount == 0;

            // Checks tiles whose image is already in the cross-page selection, for example images
            // picked before leaving this page and coming back.
            foreach (var tile in tiles)
            {
                tile.IsSelected = _selection.ContainsKey(tile.Id);
            }
        }
        finally
        {
            _isApplyingPage = false;
        }

        OnPropertyChanged(nameof(PageText));
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        ApplyFooter();
    }

    /// <summary>
    /// Every tile task is created at once by ToList, but each one waits on the semaphore, so no
    /// more than four thumbnails load together. Cancellation shows up as
    /// OperationCanceledException, either from WaitAsync or rethrown by LoadThumbnailAsync, and is
    /// absorbed here.
    /// </summary>
    private async Task FillThumbnailsAsync(CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(ThumbnailConcurrency, ThumbnailConcurrency);
        var pending = Tiles
            .Where(tile => !tile.IsMissing)
            .Select(async tile =>
            {
                await gate.WaitAsync(cancellationToken);
                try
                {
                    await LoadThumbnailAsync(tile, cancellationToken);
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToList();

        try
        {
            await Task.WhenAll(pending);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A null response or bytes that cannot be decoded mark the tile missing. An ApiException marks
    /// it unreachable, while cancellation is rethrown so that FillThumbnailsAsync can stop.
    /// </summary>
    private async Task LoadThumbnailAsync(PatientImageTile tile, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _images.GetThumbnailAsync(
                tile.Id, ShowDeleted && IsAdmin, cancellationToken);
            if (bytes is null)
            {
                tile.ApplyMissing(_localization);
                LogThumbnailMissing(tile.Id);
                return;
            }

            // Decoding runs on the thread pool with size argument 240, keeping this work off the
            // calling thread.
            var decoded = await Task.Run(
                () => ImageDecoder.TryDecode(bytes, 240), cancellationToken);
            if (decoded is null)
            {
                tile.ApplyMissing(_localization);
                LogThumbnailMissing(tile.Id);
                return;
            }

            tile.ApplyThumbnail(decoded);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ApiException ex)
        {
            tile.ApplyUnreachable(_localization);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    private void CancelThumbnails()
    {
        // Cancels pending fetches and then disposes the source. The fill that is still running
        // keeps the token it already holds.
        _thumbnailLoad?.Cancel();
        _thumbnailLoad?.Dispose();
        _thumbnailLoad = null;
    }

    /// <summary>Met à jour la sélection et le compteur du pied (US-M11-017).</summary>
    public void OnSelectionChanged(PatientImageTile tile)
    {
        ArgumentNullException.ThrowIfNull(tile);

        // Changes made by ApplyPage only reflect the existing selection, so they are skipped.
        if (_isApplyingPage)
        {
            return;
        }

        if (tile.IsSelected)
        {
            // Stores the row rather than the tile, so Compare can still send an image whose page
            // has been replaced.
            _selection[tile.Id] = tile.Row;
        }
        else
        {
            _selection.Remove(tile.Id);
        }

        OnPropertyChanged(nameof(CanCompare));
        CompareCommand.NotifyCanExecuteChanged();
        ApplyFooter();
    }

    /// <summary>Retire une image de la sélection, par exemple après sa suppression.</summary>
    public void ForgetSelection(int imageId)
    {
        // Returns early when the image was not selected, so no notifications are raised.
        if (!_selection.Remove(imageId))
        {
            return;
        }

        OnPropertyChanged(nameof(CanCompare));
        CompareCommand.NotifyCanExecuteChanged();
        ApplyFooter();
    }

    private void ApplyFooter()
    {
        // Selected images that are not on the current page are counted as hidden. For example,
        // with 2 selected and 1 of them visible, hidden = 1 and the footer uses its hidden-count
        // text.
        var localCount = Tiles.Count(tile => _selection.ContainsKey(tile.Id));
        var hidden = _selection.Count - localCount;
        FooterText = hidden > 0
            ? _localization.GetFormattedString(
                "Imaging_Footer_WithHidden",
                ImagingText.FormatCount(TotalCount),
                ImagingText.FormatCount(_selection.Count),
                ImagingText.FormatCount(hidden))
            : _localization.GetFormattedString(
                "Imaging_Footer",
                ImagingText.FormatCount(TotalCount),
                ImagingText.FormatCount(_selection.Count));
    }

    /// <summary>
    /// Returns the first selected chip's Type. It is null when that chip has no type or no chip is
    /// selected, and null means all types.
    /// </summary>
    private ImageType? SelectedType()
        => TypeFilters.FirstOrDefault(chip => chip.IsSelected)?.Type;

    private int? ParsedTooth()
    {
        // Only positive integers filter by tooth, read in the invariant culture after trimming.
        // For example, " 12 " gives 12, while "0", "-3", "abc" or an empty text give null and no
        // tooth filter.
        return int.TryParse(ToothFilter.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
               && number > 0
            ? number
            : null;
    }

    /// <summary>
    /// Chips are relabelled in place. The page is reloaded so the tiles are rebuilt with texts in
    /// the new language, but only when a patient is attached.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        foreach (var chip in TypeFilters)
        {
            chip.ApplyLabels(_localization);
        }

        ApplyFooter();
        OnPropertyChanged(nameof(PageText));

        if (_patientId > 0)
        {
            _ = LoadPageAsync();
        }
    }

    /// <summary>Remet le rôle courant à jour depuis la session locale.</summary>
    public void RefreshRole()
    {
        IsAdmin = _session.CurrentUser?.Role == UserRole.Admin;
    }

    /// <summary>
    /// The logging methods are partial and their bodies are generated from these attributes;
    /// EventIds 5101 to 5104 tell the entries apart.
    /// </summary>
    [LoggerMessage(
        EventId = 5101,
        Level = LogLevel.Warning,
        Message = "Appel d'imagerie refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(
        EventId = 5102,
        Level = LogLevel.Information,
        Message = "Galerie du dossier {PatientId} : {PageCount} vignette(s) sur {TotalCount}")]
    private partial void LogGalleryLoaded(int patientId, int pageCount, int totalCount);

    [LoggerMessage(
        EventId = 5104,
        Level = LogLevel.Information,
        Message = "Image {ImageId} supprimée depuis la galerie (RG-M11-010)")]
    private partial void LogDeletedFromGallery(int imageId);

    [LoggerMessage(
        EventId = 5103,
        Level = LogLevel.Warning,
        Message = "Miniature introuvable pour l'image {ImageId} (ERR-M11-06)")]
    private partial void LogThumbnailMissing(int imageId);
}
