/*
 * Backs the workstation settings screen, covering the server address, the workstation role and the
 * call chime and announcement toggles. On each navigation it rebuilds the localized role list,
 * selects the current role and reads the configured address from a JSON file under local
 * application data, falling back to a default. It copies the audio services' state into properties
 * while a flag mutes the change handlers, so only later user toggles reach the services. Saving
 * validates the address, merges it and the role into the JSON file and flags that a restart is
 * needed.
 */
namespace SelvoMex.App.ViewModels.Settings;

using System.Text.Json;
using System.Text.Json.Nodes;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Audio;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>Paramètres du poste (ECR-M18-05).</summary>
public sealed partial class WorkstationViewModel : ViewModelBase
{
    /// <summary>
    /// Property name under the "Server" object of the settings file, used by both the read and the
    /// write path.
    /// </summary>
    private const string ServerAddressKey = "BaseUrl";
    /// <summary>
    /// Returned when the file is missing, unreadable or not JSON, or has no "Server" value under
    /// this key.
    /// </summary>
    private const string DefaultServerAddress = "http://127.0.0.1:5199";
    private readonly ISystemApiClient _system;
    private readonly WorkstationContext _workstation;
    private readonly LocalizationService _localization;
    private readonly ICallChimeService _chime;
    private readonly ICallAnnouncerService _announcer;
    private readonly ILogger<WorkstationViewModel> _logger;
    private readonly string _settingsFilePath;
    /// <summary>
    /// True only while OnNavigatedToAsync loads the audio properties; the change handlers check it
    /// so that loading does not push the same values back into the services.
    /// </summary>
    private bool _isLoadingAudio;
    /// <summary>Rôles proposés.</summary>
    public IReadOnlyList<RoleOption> AvailableRoles { get; private set; } = [];

    [ObservableProperty]
    public partial RoleOption? SelectedRole { get; set; }

    [ObservableProperty]
    public partial string ServerAddress { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    [ObservableProperty]
    public partial string? SuccessText { get; set; }

    [ObservableProperty]
    public partial bool NeedsRestart { get; set; }

    [ObservableProperty]
    public partial bool IsChimeEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsAnnouncementEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsVoiceMissing { get; set; }

    /// <summary>Identifiant du poste (affiché, RG-M18-015).</summary>
    public string WorkstationId => _workstation.Id.ToString();

    /// <summary>Vrai si le poste n'est pas réception.</summary>
    public bool IsChimeRestrictedByRole => !_workstation.IsReception;

    /// <summary>Constructeur.</summary>
    public WorkstationViewModel(
        ISystemApiClient system,
        WorkstationContext workstation,
        LocalizationService localization,
        ICallChimeService chime,
        ICallAnnouncerService announcer,
        ILogger<WorkstationViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(workstation);

        _system = system;
        _workstation = workstation;
        _localization = localization;
        _chime = chime;
        _announcer = announcer;
        _logger = logger;
        _settingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelvoMex",
            "workstation.json");
        BuildRoles();
    }

    /// <inheritdoc />
    public override Task OnNavigatedToAsync()
    {
        BuildRoles();
        // Every defined WorkstationRole value has an option from BuildRoles, so a defined role is
        // found; any other value makes First throw.
        SelectedRole = AvailableRoles.First(r => r.Value == _workstation.Role);
        ServerAddress = ReadConfiguredAddress();
        ErrorText = null;
        SuccessText = null;
        // Set before the assignments below trigger OnIsChimeEnabledChanged and
        // OnIsAnnouncementEnabledChanged; the finally block clears it even if a service getter
        // throws.
        _isLoadingAudio = true;
        try
        {
            IsChimeEnabled = _chime.IsEnabled;
            IsAnnouncementEnabled = _announcer.IsEnabled;
            // This property is computed from the workstation context and has no generated
            // notification, so the view is told to re-read it here.
            OnPropertyChanged(nameof(IsChimeRestrictedByRole));
            IsVoiceMissing = !_announcer.IsVoiceAvailable;
        }
        finally
        {
            _isLoadingAudio = false;
        }

        return Task.CompletedTask;
    }

    [RelayCommand]
    private void TestVoice()
    {
        // A failed sample marks the voice as missing and clears any previous success message;
        // ErrorText is left unchanged.
        var spoken = _announcer.TrySpeakSample();
        IsVoiceMissing = !spoken;
        SuccessText = spoken ? _localization.GetString("Workstation_Audio_TestSpoken") : null;
        LogVoiceTested(spoken);
    }
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        ErrorText = null;
        SuccessText = null;
        IsBusy = true;
        try
        {
            // Tests the address exactly as typed, without the trimming that SaveAsync applies;
            // resuming on the captured context lets the properties below be set from the UI
            // thread.
            var reachable = await _system.TestServerAsync(ServerAddress).ConfigureAwait(true);
            SuccessText = reachable
                ? _localization.GetString("Workstation_ServerReachable")
                : null;
            ErrorText = reachable
                ? null
                : _localization.GetFormattedErrorMessage("ERR_M18_11", ServerAddress);
            LogTested(reachable);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = null;
        SuccessText = null;
        IsBusy = true;
        try
        {
            // A null address becomes empty and fails the check below; an address without a scheme,
            // such as "localhost", is also rejected and nothing is written.
            var address = ServerAddress?.Trim() ?? string.Empty;
            if (!Uri.TryCreate(address, UriKind.Absolute, out _))
            {
                ErrorText = _localization.GetFormattedErrorMessage("ERR_M18_11", address);
                return;
            }

            // With no role selected, Reception is written and also logged.
            await WriteAsync(address, SelectedRole?.Value ?? WorkstationRole.Reception).ConfigureAwait(true);
            // Set only after the file write succeeds, because the saved values do not take effect
            // in the running session.
            NeedsRestart = true;
            SuccessText = _localization.GetString("Workstation_Saved");
            LogSaved(SelectedRole?.Value ?? WorkstationRole.Reception);
        }
        catch (IOException e)
        {
            ErrorText = e.Message;
        }
        catch (JsonException e)
        {
            ErrorText = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
    partial void OnIsChimeEnabledChanged(bool value)
    {
        if (!_isLoadingAudio)
        {
            _chime.SetEnabled(value);
        }
    }

    partial void OnIsAnnouncementEnabledChanged(bool value)
    {
        if (_isLoadingAudio)
        {
            return;
        }

        _announcer.SetEnabled(value);
        // The warning appears only when announcements are switched on and no voice exists;
        // switching them off always clears it.
        IsVoiceMissing = value && !_announcer.IsVoiceAvailable;
    }
    private async Task WriteAsync(string address, WorkstationRole role)
    {
        // Reads the existing file so its content is kept. If the JSON is a literal null or a
        // non-object such as an array, it starts from an empty object; malformed JSON throws
        // JsonException, which SaveAsync catches.
        var root = File.Exists(_settingsFilePath)
            ? await File.ReadAllTextAsync(_settingsFilePath).ConfigureAwait(false)
                is { } existing && JsonNode.Parse(existing) is JsonObject node
                ? node
                : new JsonObject()
            : new JsonObject();
        // Only Workstation.Role and Server.BaseUrl are replaced; other keys in these sections and
        // other root sections are written back unchanged.
        var workstation = root["Workstation"] as JsonObject ?? new JsonObject();
        workstation["Role"] = role.ToString();
        root["Workstation"] = workstation;
        var server = root["Server"] as JsonObject ?? new JsonObject();
        server[ServerAddressKey] = address;
        root["Server"] = server;

        var rendered = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // The full text goes to a ".part" file first and is then moved over the target, so a
        // failed write leaves the previous settings file in place.
        var staging = _settingsFilePath + ".part";
        // Creates the SelvoMex folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
        await File.WriteAllTextAsync(staging, rendered).ConfigureAwait(false);
        File.Move(staging, _settingsFilePath, overwrite: true);
    }

    /// <summary>
    /// Reads synchronously; a missing file, a missing section or key, or an I/O or JSON error
    /// yields DefaultServerAddress.
    /// </summary>
    private String ReadConfiguredAddress()
    {
        try
        {
            var doc = File.Exists(_settingsFilePath)
                ? JsonNode.Parse(File.ReadAllText(_settingsFilePath)) as JsonObject
                : null;
            return doc?["Server"]?[ServerAddressKey]?.GetValue<String>() ?? DefaultServerAddress;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return DefaultServerAddress;
        }
    }

    /// <summary>
    /// Builds one option per enum value, labelled from the key "WorkstationRole_" plus the value
    /// name, so labels follow the current localization; it runs in the constructor and again on
    /// each navigation.
    /// </summary>
    private void BuildRoles()
    {
        var roles = new List<RoleOption>();
        roles.AddRange(Enum.GetValues<WorkstationRole>()
            .Select(r => new RoleOption(r, _localization.GetEnumLabel($"WorkstationRole_{r}"))));

        AvailableRoles = roles.AsReadOnly();
        // AvailableRoles is a plain property, so the change is raised by hand.
        OnPropertyChanged(nameof(AvailableRoles));
    }

    [LoggerMessage(EventId = 6712, Level = LogLevel.Information,
        Message = "Adresse du serveur eprouvee depuis ECR-M18-05 — joignable : {Reachable}")]
    private partial void LogTested(Boolean reachable);

    [LoggerMessage(EventId = 6713, Level = LogLevel.Information,
        Message = "Voix du poste eprouvee — prononcee : {Spoken}")]
    private partial void LogVoiceTested(bool spoken);

    [LoggerMessage(EventId = 6713, Level = LogLevel.Information,
        Message = "Parametres de poste enregistres (role {Role}) — redemarrage necessaire (RG-M18-017)")]
    private partial void LogSaved(WorkstationRole role);

    /// <summary>Couple valeur/libellé d'un rôle.</summary>
    public sealed record RoleOption(WorkstationRole Value, String Label);
}
