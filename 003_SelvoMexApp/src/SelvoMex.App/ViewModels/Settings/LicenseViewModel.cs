/*
 * Loads and displays the license status and activates a license from a picked file, a pasted
 * product key or pasted XML. A product key goes to online activation; any other non-blank input is
 * sent to the server unchanged. Every successful load or activation re-raises the properties
 * derived from Status and broadcasts a LicenseStateChangedMessage through the messenger. Logging
 * is limited to the resulting state or the server's error code.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Statut de la licence + activation (F-M18-01, ECR-M18-04). Aucun contenu saisi dans les logs — seuls
/// l'etat et le code d'erreur sont journalises.
/// </summary>
public sealed partial class LicenseViewModel : ViewModelBase
{
    /// <summary>
    /// Byte limit, checked against the file size before the file is read; for example, a 70000-byte
    /// file is rejected with ERR_M18_07.
    /// </summary>
    private const int MaxLicenseBytes = 65536;

    private readonly ISystemApiClient _system;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IMessenger _messenger;
    private readonly ILogger<LicenseViewModel> _logger;

    [ObservableProperty] private LicenseStatusDto? _status;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string? _successText;

    /// <summary>Cle collee (FCLI-XXXX-XXXX-XXXX-XXXX).</summary>
    [ObservableProperty] private string _pastedKey = string.Empty;

    public LicenseViewModel(ISystemApiClient system, IFilePickerService filePicker, LocalizationService localization,
        ISessionService session, IMessenger messenger, ILogger<LicenseViewModel> logger)
    {
        // Only session and messenger are null-checked; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(messenger);
        _system = system;
        _filePicker = filePicker;
        _localization = localization;
        _session = session;
        _messenger = messenger;
        _logger = logger;
    }

    /// <summary>
    /// The resource key is built from the enum member name, e.g. LicenseState.Active looks up
    /// "LicenseState_Active".
    /// </summary>
    public string StateText => Status is null ? string.Empty : _localization.GetEnumLabel($"LicenseState_{Status.State}");

    /// <summary>Affiche pour l'humain — copiable, sans aucun secret.</summary>
    public string FingerprintText => Status?.MachineFingerprint ?? string.Empty;

    /// <summary>
    /// L'activation n'est proposee qu'a l'administrateur — le serveur la refuse aux autres roles (ERR_M18_10).
    /// </summary>
    public bool CanActivate => _session.CurrentUser?.Role == UserRole.Admin;

    /// <summary>Lecture seule si la licence est expiree ou revoquee.</summary>
    public bool IsReadOnly => Status?.State is LicenseState.Expired or LicenseState.Revoked
        or LicenseState.FreeTierExpired;

    public bool IsExpiringSoon => Status?.State == LicenseState.ExpiringSoon;

    public bool IsHealthy => Status?.State == LicenseState.Active;

    public string ExpiryText
    {
        get
        {
            // A null Status and a null ExpiresOn both produce an empty string.
            if (Status?.ExpiresOn is not { } expiry)
            {
                return string.Empty;
            }
            // A missing DaysRemaining counts as 0 and selects "License_ExpiresOn". With -3 the
            // text uses "License_ExpiredSince" and 3; with 10 it uses "License_ExpiresOn" and 10.
            // The date is always formatted dd/MM/yyyy.
            var days = Status.DaysRemaining ?? 0;
            return _localization.GetFormattedString(days < 0 ? "License_ExpiredSince" : "License_ExpiresOn",
                expiry.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Math.Abs(days));
        }
    }

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // Only ApiException is handled here; any other exception propagates to the caller
            // after IsBusy is reset.
            Status = await _system.GetLicenseAsync(CancellationToken.None).ConfigureAwait(true);
            // The derived getters read Status but are not observable themselves, so their change
            // events are raised explicitly.
            RefreshDerived();
            Announce();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Selection d'un fichier de licence — le contenu est remis tel quel au serveur.</summary>
    [RelayCommand]
    private async Task ImportFileAsync()
    {
        // A null or blank path is treated as a cancelled dialog and nothing changes.
        var path = _filePicker.PickFile(_localization.GetString("License_FileFilter"),
            ["*.lic", "*.xml"]);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            var size = new System.IO.FileInfo(path).Length;
            if (size > MaxLicenseBytes)
            {
                ErrorText = _localization.GetErrorMessage("ERR_M18_07");
                return;
            }
            // The text is passed on unchanged; validation is left to the server.
            var content = await System.IO.File.ReadAllTextAsync(path, CancellationToken.None).ConfigureAwait(true);
            await ActivateAsync(content).ConfigureAwait(true);
        }
        catch (System.IO.IOException ex)
        {
            // Covers IOException subclasses such as a missing file, and shows the exception
            // message directly.
            ErrorText = ex.Message;
        }
    }

    /// <summary>
    /// Champ unique : la cle de licence (FCLI-XXXX-XXXX-XXXX-XXXX) ou le XML colle. Une cle est activee en
    /// ligne ; sinon le contenu est remis tel quel au serveur. Le contenu d'un XML n'est jamais journalise.
    /// </summary>
    [RelayCommand]
    private async Task ActivatePastedAsync()
    {
        // A null or blank entry falls through to ActivateAsync, which reports ERR_M18_07 without
        // calling the server.
        var input = PastedKey?.Trim() ?? string.Empty;
        if (IsProductKey(input))
        {
            await ActivateOnlineAsync(input).ConfigureAwait(true);
            return;
        }
        await ActivateAsync(input).ConfigureAwait(true);
    }

    /// <summary>
    /// Une cle de licence commerciale : FCLI-XXXX-XXXX-XXXX-XXXX (alphanumerique en clair). Aucun fichier
    /// de licence ne peut ressembler a cette forme, et inversement — le filtre est donc sans ambiguite.
    /// </summary>
    private static bool IsProductKey(string value) => ProductKeyPattern().IsMatch(value);

    /// <summary>
    /// Requires "FCLI" followed by exactly four groups of a dash and four letters or digits.
    /// IgnoreCase lets "fcli-ab12-cd34-ef56-gh78" match, while a key with three groups is sent to
    /// ActivateAsync as raw content.
    /// </summary>
    [GeneratedRegex(@"^FCLI(-[0-9A-Za-z]{4}){4}$", RegexOptions.IgnoreCase)]
    private static partial Regex ProductKeyPattern();

    /// <summary>Activation en ligne par cle de licence.</summary>
    private async Task ActivateOnlineAsync(string productKey)
    {
        ErrorText = null;
        SuccessText = null;
        IsBusy = true;
        try
        {
            Status = await _system.ActivateLicenseOnlineAsync(new ActivateOnlineRequest(productKey),
                CancellationToken.None).ConfigureAwait(true);
            // The input is cleared only on success, so after a failure the entered key stays
            // available for correction.
            PastedKey = string.Empty;
            SuccessText = _localization.GetString("License_Activated");
            RefreshDerived();
            Announce();
            LogActivated(Status.State);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        catch (System.Net.Http.HttpRequestException)
        {
            // A transport failure maps to a fixed error code and, unlike a server refusal, is not
            // logged.
            ErrorText = _localization.GetErrorMessage("ERR_M18_11");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ActivateAsync(string xml)
    {
        ErrorText = null;
        SuccessText = null;
        // The blank check runs before IsBusy is set, so empty input never reaches the server.
        if (string.IsNullOrWhiteSpace(xml))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M18_07");
            return;
        }
        IsBusy = true;
        try
        {
            Status = await _system.ActivateLicenseAsync(new ActivateLicenseRequest(xml), CancellationToken.None)
                .ConfigureAwait(true);
            // Also cleared when activation came from a picked file.
            PastedKey = string.Empty;
            SuccessText = _localization.GetString("License_Activated");
            RefreshDerived();
            Announce();
            LogActivated(Status.State);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Announce()
    {
        var status = Status;
        if (status is not null)
        {
            // Sent only once a status exists, carrying the state alone.
            _messenger.Send(new LicenseStateChangedMessage(status.State));
        }
    }

    /// <summary>
    /// Lists every property computed from Status; a new Status-derived property must be added here
    /// to refresh. CanActivate depends on the session instead and is not raised.
    /// </summary>
    private void RefreshDerived()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(FingerprintText));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(IsExpiringSoon));
        OnPropertyChanged(nameof(IsHealthy));
    }

    /// <summary>
    /// Source-generated logger methods with fixed event ids; the message templates take only an
    /// enum state or an error code.
    /// </summary>
    [LoggerMessage(6710, LogLevel.Information, "Licence activee depuis ECR-M18-04 — etat {State}")]
    private partial void LogActivated(LicenseState state);

    [LoggerMessage(6711, LogLevel.Warning, "Geste refuse sur ECR-M18-04 : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
