/*
 * Drives a full-screen viewer over a list of patient images supplied by the caller. It keeps its
 * own copy of that list and shows one entry at a time through the canvas view model. From there
 * the user can edit the shown image's metadata, delete it, restore it or request a comparison with
 * the next entry. Moving to another image or closing first goes through CommitMetadataAsync, which
 * sends pending edits to the images API, and a failed save keeps the user where they are.
 * ShowAtAsync then cancels the previous canvas load, fills the metadata fields and starts the new
 * load. Deletes, restores and successful saves raise Completed so the owner can refresh.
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
using SelvoMex.Domain.Contracts.Imaging;
using Microsoft.Extensions.Logging;
using LanguageEnum = SelvoMex.Domain.Enums.Language;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Visionneuse plein écran des radiographies (<c>ImageViewer.xaml</c>) : annotation et
/// suppression/restauration dans la galerie, comparaison temporelle, navigation entre les
/// images et branchement clavier.
///
/// Navigation : chaque image de la bande est chargée à son affichage par
/// <see cref="ImageCanvasViewModel"/> ; le chargement précédent est annulé à chaque
/// changement d'image.
/// </summary>
public sealed partial class ImageViewerViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>, IDisposable
{
    private readonly IImagesApiClient _images;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<ImageViewerViewModel> _logger;
    /// <summary>
    /// Private copy of the caller's list. It is rewritten by saves (server row replaces the old
    /// one) and deletes (row removed), so positions and counts are always taken from here.
    /// </summary>
    private readonly List<PatientImageRowDto> _strip = [];

    /// <summary>
    /// Cancellation source of the load currently in flight; replaced on each ShowAtAsync and
    /// cleared by CancelLoad.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Set by the metadata setters through MarkDirty and cleared after a save, a delete or
    /// ApplyMetadata; CommitMetadataAsync sends nothing while it is false.
    /// </summary>
    private bool _isMetadataDirty;
    /// <summary>
    /// Kept from OpenAsync and passed to every canvas load.
    /// </summary>
    private bool _showDeleted;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private bool isPanelOpen = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int index;

    [ObservableProperty]
    private string positionText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ImageTypeOption> typeOptions = [];

    [ObservableProperty]
    private ImageTypeOption? selectedType;

    [ObservableProperty]
    private DateOnly capturedDate;

    [ObservableProperty]
    private string toothNumber = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ImagingConsultationOptionDto> consultations = [];

    [ObservableProperty]
    private ImagingConsultationOptionDto? selectedConsultation;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string sizeText = string.Empty;

    [ObservableProperty]
    private string hashText = string.Empty;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isDeleteConfirmationOpen;

    [ObservableProperty]
    private string deleteConfirmationText = string.Empty;

    [ObservableProperty]
    private bool isAdmin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditMetadata))]
    private bool isDeletedImage;

    /// <summary>
    /// Raised after a save (with no removed id) and after a delete or restore (with the removed
    /// id), letting the owner refresh its list.
    /// </summary>
    public event EventHandler<ImagingCompletedEventArgs>? Completed;
    public event EventHandler<(PatientImageRowDto Current, PatientImageRowDto Next)>? ComparisonRequested;

    public ImageViewerViewModel(
        ImageCanvasViewModel canvas,
        IImagesApiClient images,
        LocalizationService localization,
        ISessionService session,
        IMessenger messenger,
        ILogger<ImageViewerViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(messenger);

        Canvas = canvas;
        _images = images;
        _localization = localization;
        _session = session;
        _logger = logger;

        TypeOptions = new ObservableCollection<ImageTypeOption>(ImageTypeOption.CreateDefaults(localization));

        messenger.Register<LanguageChangedMessage>(this);
    }

    public ImageCanvasViewModel Canvas { get; }

    /// <summary>Vrai hors image supprimée : l'annotation reste réservée aux images non supprimées.</summary>
    public bool CanEditMetadata => !IsDeletedImage;

    public bool HasPrevious => Index > 0;

    public bool HasNext => Index < _strip.Count - 1;

    /// <summary>
    /// Ouvre la bande du filtre courant sur <paramref name="imageId"/>. Les options cliniques
    /// (consultations du dossier) sont fournies par l'appelant.
    /// </summary>
    public async Task OpenAsync(
        IReadOnlyList<PatientImageRowDto> strip,
        int imageId,
        IReadOnlyList<ImagingConsultationOptionDto> consultations,
        bool showDeleted)
    {
        ArgumentNullException.ThrowIfNull(strip);
        ArgumentNullException.ThrowIfNull(consultations);

        _strip.Clear();
        _strip.AddRange(strip);
        _showDeleted = showDeleted;
        // Cleared before ShowAtAsync because ShowAtAsync commits first, and the canvas may still
        // hold an image from an earlier opening whose edits must not be sent now.
        _isMetadataDirty = false;
        Consultations = new ObservableCollection<ImagingConsultationOptionDto>(consultations);
        // Evaluated once per opening; a missing current user gives false.
        IsAdmin = _session.CurrentUser?.Role == SelvoMex.Domain.Enums.UserRole.Admin;
        ErrorMessage = null;
        IsDeleteConfirmationOpen = false;
        IsOpen = true;

        // An id absent from the strip falls back to position 0; with an empty strip ShowAtAsync
        // returns at once and the viewer stays open with nothing loaded.
        var position = _strip.FindIndex(row => row.Id == imageId);
        await ShowAtAsync(position < 0 ? 0 : position);
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // A failed save leaves the viewer open on the same image, with ErrorMessage set.
        if (!await CommitMetadataAsync())
        {
            return;
        }

        CancelLoad();
        Canvas.Clear();
        IsOpen = false;
    }

    [RelayCommand(CanExecute = nameof(HasPrevious))]
    private Task PreviousAsync() => ShowAtAsync(Index - 1);

    [RelayCommand(CanExecute = nameof(HasNext))]
    private Task NextAsync() => ShowAtAsync(Index + 1);

    /// <summary>
    /// Flèche gauche/droite : en LTR gauche recule, en RTL gauche avance.
    /// </summary>
    [RelayCommand]
    private Task NavigateByArrowAsync(bool isLeftKey)
    {
        // Only Arabic is treated as right-to-left. In Arabic the left key gives goesBack false and
        // moves forward; in other languages it moves back. Moves past either end do nothing.
        var goesBack = _localization.CurrentLanguage == LanguageEnum.Ar ? !isLeftKey : isLeftKey;
        return goesBack ? (HasPrevious ? ShowAtAsync(Index - 1) : Task.CompletedTask)
                        : (HasNext ? ShowAtAsync(Index + 1) : Task.CompletedTask);
    }

    [RelayCommand]
    private void Fit() => Canvas.Fit();

    [RelayCommand]
    private void Actual() => Canvas.Actual();

    /// <summary>
    /// 1.25 and 0.8 are reciprocals (1.25 × 0.8 = 1).
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => Canvas.Zoom(1.25);

    [RelayCommand]
    private void ZoomOut() => Canvas.Zoom(0.8);

    [RelayCommand]
    private void RotateClockwise() => Canvas.Rotate(1);

    [RelayCommand]
    private void RotateCounterClockwise() => Canvas.Rotate(-1);

    [RelayCommand]
    private void TogglePanel() => IsPanelOpen = !IsPanelOpen;

    /// <summary>Compare l'image affichée à la suivante de la bande (lecture seule, sans persistance).</summary>
    [RelayCommand(CanExecute = nameof(HasNext))]
    private void CompareWithNext()
    {
        // Pairs the loaded image with the next strip row. HasNext is checked again so a direct
        // Execute call at the last position does nothing.
        var current = Canvas.Image;
        if (current is not null && HasNext)
        {
            ComparisonRequested?.Invoke(this, (current, _strip[Index + 1]));
        }
    }

    [RelayCommand]
    private void RequestDelete()
    {
        // Only builds the localized confirmation text and opens the prompt; ConfirmDeleteAsync
        // does the API call.
        var image = Canvas.Image;
        if (image is null)
        {
            return;
        }

        DeleteConfirmationText = _localization.GetFormattedString(
            "Imaging_Delete_Message",
            ImagingText.FormatType(_localization, image.Type),
            ImagingText.FormatDate(image.CapturedDate));
        IsDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDelete() => IsDeleteConfirmationOpen = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        var image = Canvas.Image;
        if (image is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _images.DeleteAsync(image.Id);
            LogDeleted(image.Id);
            // Cleared so that the ShowAtAsync below does not try to save edits of the image just
            // deleted.
            _isMetadataDirty = false;

            IsDeleteConfirmationOpen = false;
            // Updates the strip only after the API call succeeded; on ApiException the strip and
            // the open prompt stay as they were.
            _strip.RemoveAll(row => row.Id == image.Id);
            Completed?.Invoke(this, new ImagingCompletedEventArgs(removedImageId: image.Id));

            if (_strip.Count == 0)
            {
                CancelLoad();
                Canvas.Clear();
                IsOpen = false;
            }
            else
            {
                // Clamps to the new end. Deleting index 2 of 3 shows index 1; deleting index 0 of
                // 3 stays on 0, which now holds the former second row.
                await ShowAtAsync(Math.Min(Index, _strip.Count - 1));
            }
        }
        catch (ApiException exception)
        {
            ErrorMessage = ImagingText.ResolveError(_localization, exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Restauration depuis la corbeille : l'image disparaît de cette vue ⇒ fermeture.</summary>
    [RelayCommand]
    private async Task RestoreAsync()
    {
        var image = Canvas.Image;
        if (image is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _images.RestoreAsync(image.Id);
            LogRestored(image.Id);

            // No metadata commit here. A restored image leaves the view of deleted images, so the
            // viewer closes instead of moving on.
            Completed?.Invoke(this, new ImagingCompletedEventArgs(removedImageId: image.Id));
            CancelLoad();
            Canvas.Clear();
            IsOpen = false;
        }
        catch (ApiException exception)
        {
            ErrorMessage = ImagingText.ResolveError(_localization, exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedTypeChanged(ImageTypeOption? value) => MarkDirty();

    partial void OnCapturedDateChanged(DateOnly value) => MarkDirty();

    partial void OnToothNumberChanged(string value) => MarkDirty();

    partial void OnSelectedConsultationChanged(ImagingConsultationOptionDto? value) => MarkDirty();

    partial void OnNotesChanged(string value) => MarkDirty();

    private void MarkDirty()
    {
        // Edits made while no image is loaded are not tracked.
        if (Canvas.Image is not null)
        {
            _isMetadataDirty = true;
        }
    }

    /// <summary>
    /// Persiste l'annotation en la quittant. Vrai quand la navigation peut se poursuivre
    /// (rien à enregistrer, image supprimée ou sauvegarde réussie, qui notifie la galerie).
    /// </summary>
    private async Task<bool> CommitMetadataAsync()
    {
        // Also returns true without saving when the row's type matched no option (SelectedType
        // null), so navigation is never blocked in that case.
        if (!_isMetadataDirty || IsDeletedImage || Canvas.Image is not { } image || SelectedType is not { } type)
        {
            return true;
        }

        try
        {
            // Canvas.Image is still the image being left, because ShowAtAsync calls this before
            // loading the new one. Blank notes are sent as null, others trimmed.
            var updated = await _images.UpdateAsync(image.Id, new UpdatePatientImageRequest(
                type.Type,
                CapturedDate,
                ParsedTooth(),
                SelectedConsultation?.Id,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim()));

            var position = _strip.FindIndex(row => row.Id == image.Id);
            if (position >= 0)
            {
                // Storing the server's row means returning to this image later shows the saved
                // values rather than the ones from opening.
                _strip[position] = updated;
            }

            _isMetadataDirty = false;
            ErrorMessage = null;
            Completed?.Invoke(this, ImagingCompletedEventArgs.None);
            return true;
        }
        catch (ApiException exception)
        {
            ErrorMessage = ImagingText.ResolveError(_localization, exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return false;
        }
    }

    /// <summary>
    /// Affiche l'image à la position indiquée : sauvegarde d'abord l'annotation de
    /// l'affichée, remplit l'encart métadonnées, puis charge <b>cette</b> image ; le
    /// chargement s'annule avec l'image quittée.
    /// </summary>
    private async Task ShowAtAsync(int position)
    {
        // Out-of-range positions are ignored before any save, so Previous/Next at the edges cost
        // no API call.
        if (position < 0 || position >= _strip.Count)
        {
            return;
        }

        if (!await CommitMetadataAsync())
        {
            return;
        }

        // The old load is cancelled only after a successful commit; a failed save leaves the
        // current load and position untouched.
        CancelLoad();
        _load = new CancellationTokenSource();
        // Captured locally so a later navigation replacing _load does not change the token this
        // load observes.
        var token = _load.Token;

        Index = position;
        var row = _strip[position];
        ApplyMetadata(row);
        // HasPrevious and HasNext are computed, so nothing notifies for them automatically. The
        // Index setter does not fire either when Index is unchanged but the strip shrank: deleting
        // index 0 of 2 leaves Index 0 while HasNext becomes false.
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        // CompareWithNext is not tied to Index by attribute, so it needs this explicit refresh.
        CompareWithNextCommand.NotifyCanExecuteChanged();
        PositionText = _localization.GetFormattedString(
            "Imaging_Viewer_Position",
            ImagingText.FormatCount(position + 1),
            ImagingText.FormatCount(_strip.Count));

        try
        {
            await Canvas.LoadAsync(row, _showDeleted, token);
        }
        catch (OperationCanceledException)
        {
            // Navigation concurrente : la demande la plus récente reste affichée.
        }
    }

    private void ApplyMetadata(PatientImageRowDto row)
    {
        // Le remplissage passe par les setters, qui marquent l'annotation modifiée :
        // l'état « aucune modification en attente » est rétabli une fois terminé.
        _isMetadataDirty = false;
        // A type missing from the options leaves SelectedType null. A consultation id missing from
        // Consultations leaves SelectedConsultation null, which a later save would send as no
        // consultation.
        SelectedType = TypeOptions.FirstOrDefault(option => option.Type == row.Type);
        CapturedDate = row.CapturedDate;
        ToothNumber = ImagingText.FormatTooth(row.ToothNumber);
        SelectedConsultation = Consultations.FirstOrDefault(c => c.Id == row.ConsultationId);
        Notes = row.Notes ?? string.Empty;
        SizeText = ImagingText.FormatSize(_localization, row.SizeBytes);
        HashText = ImagingText.FormatShortHash(row.Sha256);
        IsDeletedImage = row.IsDeleted;
        _isMetadataDirty = false;
    }

    private int? ParsedTooth() =>
        int.TryParse(ToothNumber.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tooth) && tooth > 0
            ? tooth
            : null;

    /// <summary>
    /// Libellés du sélecteur de type, taille et compteur de position.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        // Labels are updated in place on the same option objects, so SelectedType keeps its
        // reference and no MarkDirty is triggered.
        foreach (var option in TypeOptions)
        {
            option.ApplyLabels(_localization);
        }

        // Size and position are only recomputed while an image is shown; otherwise they stay as
        // they were.
        if (Canvas.Image is not null)
        {
            SizeText = ImagingText.FormatSize(_localization, Canvas.Image.SizeBytes);
            PositionText = _localization.GetFormattedString(
                "Imaging_Viewer_Position",
                ImagingText.FormatCount(Index + 1),
                ImagingText.FormatCount(_strip.Count));
        }
    }

    private void CancelLoad()
    {
        // Cancel before Dispose so a pending load sees cancellation; nulling the field makes
        // repeated calls harmless.
        _load?.Cancel();
        _load?.Dispose();
        _load = null;
    }

    /// <summary>
    /// Cancels any load still in flight when the view model is released.
    /// </summary>
    public void Dispose() => CancelLoad();

    /// <summary>
    /// Body produced by the logging source generator; the three event ids 5121 to 5123 identify
    /// this viewer's entries.
    /// </summary>
    [LoggerMessage(EventId = 5121, Level = LogLevel.Warning,
        Message = "Opération de visionneuse refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5122, Level = LogLevel.Information,
        Message = "Image {ImageId} supprimée depuis la visionneuse")]
    private partial void LogDeleted(int imageId);

    [LoggerMessage(EventId = 5123, Level = LogLevel.Information,
        Message = "Image {ImageId} restaurée depuis la corbeille")]
    private partial void LogRestored(int imageId);
}
