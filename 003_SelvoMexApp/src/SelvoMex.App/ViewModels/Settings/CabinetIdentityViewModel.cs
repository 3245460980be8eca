/*
 * Loads the cabinet identity from the settings API into editable properties and keeps the server's
 * last copy in _saved so edits can be undone. Apply is the single path that copies an identity
 * into the properties. It runs after a load, a save, a logo upload or a logo removal, and again on
 * cancel or when another field is opened. EditingField allows one field open at a time. A chosen
 * image is decoded, redrawn as a 512-pixel square PNG and uploaded, then identity and logo are
 * reloaded. Every changing command returns early unless the current user is an administrator.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Imaging;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Identité du cabinet (Paramètres, panneau Cabinet) : noms, ligne du praticien et adresses en
/// français et en arabe, téléphones, courriel et logo, source de l'en-tête de chaque document.
/// Un champ à la fois se modifie sur place (<see cref="CabinetIdentityField"/>) ; l'enregistrement et le
/// logo sont réservés à l'administrateur, le serveur le vérifiant aussi.
/// </summary>
public sealed partial class CabinetIdentityViewModel : ViewModelBase
{
    /// <summary>
    /// Serves as both the side of the output canvas and the bound the image is scaled to fit.
    /// </summary>
    private const int LogoSize = 512;
    /// <summary>
    /// Upload name for the logo. The bytes are always PNG, because RenderSquarePng encodes PNG
    /// whatever the source format.
    /// </summary>
    private const string LogoFileName = "logo.png";
    /// <summary>
    /// These patterns only narrow what the picker shows. Whether a file is readable is decided
    /// later by ImageDecoder.
    /// </summary>
    private static readonly IReadOnlyList<string> LogoExtensions = ["*.png", "*.jpg", "*.jpeg", "*.bmp"];

    private readonly ISettingsApiClient _settings;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<CabinetIdentityViewModel> _logger;
    /// <summary>
    /// Last identity returned by the server, null until the first successful call. It is the source
    /// for reverting fields and the LogoPath check before fetching the logo.
    /// </summary>
    private CabinetIdentityDto? _saved;

    [ObservableProperty] private string nameFr = string.Empty;
    [ObservableProperty] private string nameAr = string.Empty;
    [ObservableProperty] private string practitionerLineFr = string.Empty;
    [ObservableProperty] private string practitionerLineAr = string.Empty;
    [ObservableProperty] private string addressFr = string.Empty;
    [ObservableProperty] private string addressAr = string.Empty;
    [ObservableProperty] private string phone = string.Empty;
    [ObservableProperty] private string phone2 = string.Empty;
    [ObservableProperty] private string email = string.Empty;
    /// <summary>
    /// Nif, Nis and TaxArticle are filled from the identity's fiscal part. The save request carries
    /// only the nine text fields built in SaveAsync.
    /// </summary>
    [ObservableProperty] private string nif = string.Empty;
    [ObservableProperty] private string nis = string.Empty;
    [ObservableProperty] private string taxArticle = string.Empty;
    [ObservableProperty] private bool isComplete;
    [ObservableProperty] private ImageSource? logo;
    [ObservableProperty] private bool hasLogo;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private string? successText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private CabinetIdentityField editingField;

    public CabinetIdentityViewModel(
        ISettingsApiClient settings,
        IFilePickerService filePicker,
        LocalizationService localization,
        ISessionService session,
        ILogger<CabinetIdentityViewModel> logger)
    {
        _settings = settings;
        _filePicker = filePicker;
        _localization = localization;
        _session = session;
        _logger = logger;
    }

    /// <summary>Seul l'administrateur modifie l'identité du cabinet.</summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Admin;

    /// <summary>Vrai pendant la modification d'un champ.</summary>
    public bool IsEditing => EditingField != CabinetIdentityField.None;

    public override Task OnNavigatedToAsync() => LoadAsync();

    public override Task OnNavigatedFromAsync()
    {
        // Leaving the page reverts any unsaved field to _saved, so the next visit starts with no
        // field open.
        CancelEdit();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        SuccessText = null;
        try
        {
            Apply(await _settings.GetCabinetIdentityAsync().ConfigureAwait(true));
            await LoadLogoAsync().ConfigureAwait(true);
            // CanEdit is computed from the session and raises no change itself, so it is signalled
            // here once the user's role can be read.
            OnPropertyChanged(nameof(CanEdit));
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ouvre un champ à la modification ; un autre champ ouvert reprend sa valeur enregistrée.</summary>
    [RelayCommand]
    private void BeginEdit(CabinetIdentityField field)
    {
        // Each changing command repeats this role check, so calling a command directly still does
        // nothing for other roles.
        if (!CanEdit)
        {
            return;
        }
        // Moving from one field to another discards the first field's unsaved text by reapplying
        // _saved. Reopening the same field keeps what was typed.
        if (EditingField != CabinetIdentityField.None && EditingField != field && _saved is not null)
        {
            Apply(_saved);
        }
        SuccessText = null;
        EditingField = field;
    }

    /// <summary>Abandonne la modification en cours.</summary>
    [RelayCommand]
    private void CancelEdit()
    {
        if (_saved is not null)
        {
            Apply(_saved);
        }
        EditingField = CabinetIdentityField.None;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanEdit)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        SuccessText = null;
        try
        {
            // Built from every current property, not only the field being edited. The others still
            // hold the values last applied from _saved.
            var saved = await _settings.SaveCabinetIdentityAsync(new SaveCabinetIdentityRequest(
                NameFr.Trim(), NameAr.Trim(),
                PractitionerLineFr.Trim(), PractitionerLineAr.Trim(),
                AddressFr.Trim(), AddressAr.Trim(),
                Phone.Trim(), Phone2.Trim(), Email.Trim())).ConfigureAwait(true);
            // Applying the server's reply refreshes _saved and IsComplete, so later cancels revert
            // to the stored values.
            Apply(saved);
            EditingField = CabinetIdentityField.None;
            SuccessText = _localization.GetString("Settings_Cabinet_Saved");
            LogSaved(saved.IsComplete);
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Choisit une image, la ramène à un PNG carré de 512 pixels et l'envoie comme logo.</summary>
    [RelayCommand]
    private async Task ChooseLogoAsync()
    {
        if (!CanEdit)
        {
            return;
        }

        // A null path means the picker was dismissed, and nothing changes.
        var path = _filePicker.PickFile(_localization.GetString("Settings_Cabinet_LogoFilter"), LogoExtensions);
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        SuccessText = null;
        try
        {
            // An unreadable image stops here with no upload. An error while reading the file is
            // caught below, and its own message is shown.
            var source = ImageDecoder.TryDecode(await File.ReadAllBytesAsync(path).ConfigureAwait(true));
            if (source is null)
            {
                // Meme refus que le serveur pour une image illisible (logo invalide).
                ErrorText = _localization.GetErrorMessage("ERR_M18_03");
                return;
            }

            // After the upload the identity is fetched again so that _saved.LogoPath reflects the
            // new logo. LoadLogoAsync needs it to fetch the bytes.
            await _settings.UploadCabinetLogoAsync(RenderSquarePng(source), LogoFileName).ConfigureAwait(true);
            Apply(await _settings.GetCabinetIdentityAsync().ConfigureAwait(true));
            await LoadLogoAsync().ConfigureAwait(true);
            LogLogoChanged(true);
        }
        catch (IOException exception)
        {
            ErrorText = exception.Message;
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveLogoAsync()
    {
        if (!CanEdit)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        try
        {
            // The reply updates _saved. The preview is cleared locally without asking the server
            // for the logo again.
            Apply(await _settings.RemoveCabinetLogoAsync().ConfigureAwait(true));
            Logo = null;
            HasLogo = false;
            LogLogoChanged(false);
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadLogoAsync()
    {
        // Logo bytes are requested only when the stored identity has a non-empty LogoPath. HasLogo
        // then follows whether decoding produced an image.
        var bytes = _saved is { LogoPath.Length: > 0 }
            ? await _settings.GetCabinetLogoAsync().ConfigureAwait(true)
            : null;
        Logo = ImageDecoder.TryDecode(bytes);
        HasLogo = Logo is not null;
    }

    private void Apply(CabinetIdentityDto identity)
    {
        // _saved is replaced first, so it always equals the values last copied into the fields.
        _saved = identity;
        NameFr = identity.NameFr;
        NameAr = identity.NameAr;
        PractitionerLineFr = identity.PractitionerLineFr;
        PractitionerLineAr = identity.PractitionerLineAr;
        AddressFr = identity.AddressFr;
        AddressAr = identity.AddressAr;
        Phone = identity.Phone;
        Phone2 = identity.Phone2;
        Email = identity.Email;
        Nif = identity.Fiscal.Nif;
        Nis = identity.Fiscal.Nis;
        TaxArticle = identity.Fiscal.TaxArticle;
        IsComplete = identity.IsComplete;
    }

    // Image centree sur un carre transparent de 512 pixels, proportions gardees.
    private static byte[] RenderSquarePng(BitmapSource source)
    {
        // Scales by the tighter ratio so the longer side fills 512 pixels. For 1024×512, scale =
        // min(0.5, 1.0) = 0.5, giving 512×256 drawn at (0, 128). A 256×128 image is enlarged by 2
        // to the same size.
        var scale = Math.Min((double)LogoSize / source.PixelWidth, (double)LogoSize / source.PixelHeight);
        var width = source.PixelWidth * scale;
        var height = source.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(source, new Rect((LogoSize - width) / 2, (LogoSize - height) / 2, width, height));
        }

        // At 96 dpi the 512 drawing units map to 512 pixels. The premultiplied alpha format keeps
        // the margins around the image transparent.
        var target = new RenderTargetBitmap(LogoSize, LogoSize, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = new MemoryStream();
        // The PNG is written into memory, and the bytes are returned for upload.
        encoder.Save(stream);
        return stream.ToArray();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Identite du cabinet enregistree (complete : {IsComplete})")]
    private partial void LogSaved(bool isComplete);

    [LoggerMessage(Level = LogLevel.Information, Message = "Logo du cabinet mis a jour (nouveau logo : {HasLogo})")]
    private partial void LogLogoChanged(bool hasLogo);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Identite du cabinet refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
