using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Imaging;
using SelvoMex.Domain.Contracts.Imaging;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Canvas d'UNE image du poste de travail radio (specifications §26.4). Logique
/// PURE vis-a-vis de l'affichage : telecharge l'original (M11), le decode
/// progressivement et porte son viewport ; le XAML (ItemsControl 1-ou-2
/// canvases) lie le transform a la Matrix calculee ici. Le mode
/// synchrone n'est qu'un drapeau cote poste, gere hors ViewModel pour
/// synchroniser les deux canvases (PropertyChanged de Viewport).
/// </summary>
public sealed partial class ImageCanvasViewModel : ObservableObject
{
    // Plafond de decode rapide : nettete acceptable a l'ecran a 200 % sur un
    // film 35x43 (specifications §26.4). Au-dela, une passe haute resolution
    // est decodee proprement a partir du fichier original en memoire.
    private const int DisplayDecodeWidth = 2600;

    // Facteur 5 %, specifications §26.4 : l'upscale de la passe rapide ne rend
    // "pas net" que passe 105 %.
    private const double DetailThreshold = 1.05;

    private readonly IImagesApiClient _images;
    private readonly LocalizationService _localization;

    // Original en memoire : base de toutes les passes de decode (rapide puis
    // detail) sans recharger depuis le serveur.
    private byte[]? _content;

    // Incremente a chaque chargement/echange/effacement : un chargement plus
    // ancien termine en retard n'ecrit plus rien.
    private int _loadGeneration;

    // Reecrit a chaque chargement/echange/effacement.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private BitmapSource? source;

    [ObservableProperty]
    private PatientImageRowDto? image;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContentMatrix))]
    [NotifyPropertyChangedFor(nameof(ZoomText))]
    [NotifyPropertyChangedFor(nameof(ContentWidth))]
    [NotifyPropertyChangedFor(nameof(ContentHeight))]
    private ImageViewport viewport;

    // Tant que vrai, le pilotage manuel du transform est suspendu pour
    // ne pas se battre avec les manipulations tactiles (specifications §26.4).
    [ObservableProperty]
    private bool isGesturing;

    // Legende "Type - date" du coin bas-gauche overlay (Spec §26.4).
    [ObservableProperty]
    private string labelText = string.Empty;

    public ImageCanvasViewModel(IImagesApiClient images, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        _images = images;
        _localization = localization;
    }

    /// <summary>
    /// Emis a chaque changement de viewport (geste, vignette, synchrone) : la
    /// vue s'y abonne pour viser le canvas et, en synchrone, pousser le
    /// viewport vers le canvas frere .
    /// </summary>
    public event EventHandler? ViewportChanged;

    public bool HasImage => Source is not null;

    // Reverberation de Viewport dans le XAML : la vue la lie a RenderTransform.
    public Matrix ContentMatrix => Viewport.ContentMatrix;

    public double ContentWidth => Viewport.ContentWidth;

    public double ContentHeight => Viewport.ContentHeight;

    // Pourcentage ARRONDI, culture courante : 130 % , jamais 130.0 (Spec §26.4).
    public string ZoomText =>
        _localization.GetFormattedString("Imaging_Viewer_Zoom", Math.Round(Viewport.Scale * 100).ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Charge l'original puis l'affiche (passe rapide) au Fit.</summary>
    public async Task<bool> LoadAsync(PatientImageRowDto row, bool deleted, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        Image = row;
        LabelText = _localization.GetFormattedString(
            "Imaging_Canvas_Label",
            ImagingText.FormatType(_localization, row.Type),
            ImagingText.FormatDate(row.CapturedDate));
        IsLoading = true;
        ErrorMessage = null;
        Source = null;
        _content = null;
        _isDetailDecoded = false;
        // The generation is taken after the reset. Each await below is followed by a comparison
        // with it.
        var generation = ++_loadGeneration;

        byte[]? downloaded;
        try
        {
            downloaded = await _images.GetOriginalAsync(row.Id, deleted, cancellationToken);
        }
        catch (ApiException ex)
        {
            // A stale load reports no error over the newer one.
            if (generation == _loadGeneration)
            {
                ErrorMessage = ImagingText.ResolveError(_localization, ex);
            }

            return false;
        }
        finally
        {
            // Only the current load clears IsLoading, so a newer load keeps its own indicator.
            if (generation == _loadGeneration)
            {
                IsLoading = false;
            }
        }

        // Cancellation and other non-API exceptions propagate. The finally block above still runs
        // first.
        if (generation != _loadGeneration)
        {
            return false;
        }

        _content = downloaded;

        if (_content is null)
        {
            ErrorMessage = _localization.GetErrorMessage("ERR_M11_06");
            return false;
        }

        // Both background decodes use this local array, even if _content is replaced in the
        // meantime.
        var content = _content;

        // The natural size is read separately because the viewport needs the true pixel
        // dimensions, while the fast bitmap is capped at DisplayDecodeWidth.
        var natural = await Task.Run(() => ImageDecoder.TryReadSize(content), cancellationToken);
        var decoded = await Task.Run(
            () => ImageDecoder.TryDecode(content, DisplayDecodeWidth),
            cancellationToken);

        if (generation != _loadGeneration)
        {
            return false;
        }

        if (natural is null || decoded is null)
        {
            ErrorMessage = _localization.GetErrorMessage("ERR_M11_06");
            return false;
        }

        Source = decoded;
        // The viewport keeps its current on-screen size. Only the content dimensions and the Fit
        // state are new.
        Viewport = ImageViewport.Create(natural.Value.Item1, natural.Value.Item2, Viewport.ViewportWidth, Viewport.ViewportHeight);
        RaiseViewportChanged();
        return true;
    }

    /// <summary>Recale le viewport sur la nouvelle taille (fenetre, pivot, ecran).</summary>
    public void Resize(double width, double height)
    {
        // With no content loaded, only the viewport size is stored.
        Viewport = Viewport.ContentWidth > 0
            ? Viewport.Resized(width, height)
            : Viewport with { ViewportWidth = width, ViewportHeight = height };
        RaiseViewportChanged();
    }

    public void Fit()
    {
        Viewport = Viewport.Fit();
        RaiseViewportChanged();
    }

    public void Actual()
    {
        Viewport = Viewport.Actual();
        RaiseViewportChanged();
        _ = EnsureDetailAsync();
    }

    /// <summary>Molette : echelonne de 20 % par cran, ancre sur le pointeur.</summary>
    public void Wheel(double delta, double anchorX, double anchorY)
    {
        // One notch of 120 gives ×1.2 and two give ×1.44. A delta of -120 gives 1/1.2, about
        // ×0.833.
        var factor = Math.Pow(1.2, delta / 120d);
        Viewport = Viewport.ZoomBy(factor, anchorX, anchorY);
        RaiseViewportChanged();
        _ = EnsureDetailAsync();
    }

    /// <summary>Boutons Zoom +/- de l'overlay : ancres au centre du viewport.</summary>
    public void Zoom(double factor)
    {
        var anchorX = Viewport.ViewportWidth / 2;
        var anchorY = Viewport.ViewportHeight / 2;
        Viewport = Viewport.ZoomBy(factor, anchorX, anchorY);
        RaiseViewportChanged();
        _ = EnsureDetailAsync();
    }

    /// <summary>Delta cumule du geste : recalcule depuis l'origine du geste.</summary>
    public void Pan(ImageViewport origin, double totalDeltaX, double totalDeltaY)
    {
        // The position is rebuilt from the gesture origin, so each cumulative delta is applied
        // once, not added onto the previous result.
        Viewport = ImageViewport.PannedFrom(origin, totalDeltaX, totalDeltaY);
        RaiseViewportChanged();
    }

    public void Rotate(int quarters)
    {
        Viewport = Viewport.Rotated(quarters);
        RaiseViewportChanged();
    }

    /// <summary>Mode synchrone : ce canvas suit le viewport du canvas source/frere.</summary>
    public void SynchronizeWith(ImageViewport source)
    {
        // ViewportChanged is not raised here, so a following canvas does not push the viewport
        // back to its source.
        Viewport = Viewport.SynchronizedWith(source);
        OnPropertyChanged(nameof(ContentMatrix));
        OnPropertyChanged(nameof(ZoomText));
        _ = EnsureDetailAsync();
    }

    /// <summary>
    /// Decode detail pleine resolution. Declenche au passage au-dela de
    /// l'upscale de la passe rapide ou du plafond de decode. Le decode detail
    /// a lieu HORS thread UI puis le bitmap obtenu remplace Source.
    /// </summary>
    private bool _isDetailDecoded;

    private async Task EnsureDetailAsync()
    {
        if (_isDetailDecoded || _content is null || Viewport.ContentWidth <= 0)
        {
            return;
        }

        // Example: with content 4000 wide the fast width is 2600, and detail starts once 4000 ×
        // scale exceeds 2730, that is above 68.25 %. With content 2000 wide it starts above 105 %.
        var fastWidth = Math.Min(DisplayDecodeWidth, Viewport.ContentWidth);
        if (Viewport.ContentWidth * Viewport.Scale <= fastWidth * DetailThreshold)
        {
            return;
        }

        _isDetailDecoded = true;

        // Marque decodee AVANT le decode : deux zooms rapides ne
        // doivent pas relancer le meme decode detail (specifications §26.4).
        var content = _content;
        var bitmap = await Task.Run(() => ImageDecoder.TryDecode(content, 0));

        // Garde de fin tardive : une image echangee ou
        // effacee pendant le decode detail ne doit pas recevoir ce bitmap.
        if (!ReferenceEquals(_content, content))
        {
            return;
        }

        if (bitmap is null)
        {
            // Decode detail en echec : au prochain zoom le flag permet un
            // nouvel essai.
            _isDetailDecoded = false;
            return;
        }

        Source = bitmap;
    }

    /// <summary>
    /// Echange des images entre deux canvases (inversion radio, Spec §26.4) :
    /// CHARGEMENTS FROIDS, sans passe de decode. Les bitmaps releves sont deja
    /// decodes ; relancer l'ancienne passe rapide remplacerait silencieusement le
    /// rendu acquis (ex. deja en detail apres un zoom) par une resolution degradee.
    /// L'etiquette est echangee avec l'image (ainsi que l'original et l'etat du
    /// decode detail) : chaque image garde la sienne quel que soit son canvas.
    /// </summary>
    public void SwapWith(ImageCanvasViewModel other)
    {
        ArgumentNullException.ThrowIfNull(other);

        var image = Image;
        var label = LabelText;
        var source = Source;
        var content = _content;
        var error = ErrorMessage;
        var detailDone = _isDetailDecoded;
        // Bumping both generations drops any load still running on either canvas, so it cannot
        // overwrite the swapped state.
        _loadGeneration++;
        other._loadGeneration++;
        // The dropped loads will never clear their own indicator, so both are cleared here.
        IsLoading = false;
        other.IsLoading = false;

        Image = other.Image;
        LabelText = other.LabelText;
        Source = other.Source;
        _content = other._content;
        ErrorMessage = other.ErrorMessage;
        _isDetailDecoded = other._isDetailDecoded;

        other.Image = image;
        other.LabelText = label;
        other.Source = source;
        other._content = content;
        other.ErrorMessage = error;
        other._isDetailDecoded = detailDone;

        // Chaque canvas garde ses dimensions : l'etat de rendu (zoom, pivot,
        // decalage) suit l'image.
        var mine = Viewport;
        var theirs = other.Viewport;
        // Each viewport takes the other's zoom, rotation and offset but keeps its own width and
        // height.
        Viewport = theirs with { ViewportWidth = mine.ViewportWidth, ViewportHeight = mine.ViewportHeight };
        other.Viewport = mine with { ViewportWidth = theirs.ViewportWidth, ViewportHeight = theirs.ViewportHeight };
    }

    public void Clear()
    {
        // A load in flight sees a stale generation and writes nothing.
        _loadGeneration++;
        IsLoading = false;
        Source = null;
        Image = null;
        _content = null;
        _isDetailDecoded = false;
        ErrorMessage = null;
        LabelText = string.Empty;
        // The viewport size is kept. With ContentWidth at 0, Resize stores only the size and
        // EnsureDetailAsync returns early.
        Viewport = Viewport with
        {
            ContentWidth = 0,
            ContentHeight = 0,
            Quarter = 0,
            Scale = 1,
            OffsetX = 0,
            OffsetY = 0,
        };
    }

    private void RaiseViewportChanged() => ViewportChanged?.Invoke(this, EventArgs.Empty);
}
