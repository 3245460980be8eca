/*
 * Plays a call chime on the reception workstation when the saved preference turns it on. The
 * constructor reads the preference once from the settings store, and SetEnabled writes it back
 * while also updating the in-memory flag. Play checks that gate, then PlaySound builds the stream
 * and player from the packaged WAV resource on first use and reuses them on later calls. Playback
 * errors are logged instead of thrown. A resource lookup that returns null turns the chime off for
 * the rest of the instance's life. Dispose releases the player and its stream.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Audio;

/// <summary>
/// Carillon de l'écran salle d'attente (RG-M03-008) : il joue sur le poste réception, quand la préférence
/// du poste l'active. Action locale au poste, sans source de vérité serveur (PATTERN-M03-003).
/// </summary>
public partial class CallChimeService : ICallChimeService, IDisposable
{
    private const string ChimeResourcePath = "pack://application:,,,/Assets/call-chime.wav";

    private readonly WorkstationContext _workstation;
    private readonly UiSettingsStore _settings;
    private readonly ILogger<CallChimeService> _logger;

    private Stream? _chimeStream;
    private SoundPlayer? _player;
    private bool _isChimeUnavailable;
    private bool _isChimeEnabled;

    public CallChimeService(WorkstationContext workstation, UiSettingsStore settings, ILogger<CallChimeService> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _workstation = workstation;
        _settings = settings;
        _logger = logger;
        _isChimeEnabled = settings.Load().IsCallChimeEnabled;
    }

    /// <summary>
    /// Both conditions must hold: a workstation that is not the reception stays silent even with
    /// the preference on.
    /// </summary>
    public bool IsEnabled => _workstation.IsReception && _isChimeEnabled;

    public void Play()
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            PlaySound();
        }
        catch (Exception ex) when (ex is IOException
            or InvalidOperationException
            or TimeoutException
            or UriFormatException
            or NotSupportedException)
        {
            // RG-M03-008 : la file reste affichée et interactive quoi qu'il arrive — jamais de blocage utilisateur.
            LogChimeFailed(ex);
        }
    }

    public void SetEnabled(bool isEnabled)
    {
        // The stored settings are reloaded and copied with only this flag changed, so the other
        // saved preferences keep their values.
        _settings.Save(_settings.Load() with { IsCallChimeEnabled = isEnabled });
        _isChimeEnabled = isEnabled;
        LogChimePreferenceChanged(isEnabled);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        // The player is released before the stream it reads from.
        _player?.Dispose();
        _player = null;
        _chimeStream?.Dispose();
        _chimeStream = null;
    }

    protected virtual void PlaySound()
    {
        // Set once the resource lookup returns null, so no later call on this instance tries the
        // lookup again.
        if (_isChimeUnavailable)
        {
            return;
        }

        // The stream and player are created only on the first call. Load reads the WAV up front,
        // so later calls only play it.
        if (_player is null)
        {
            var resource = Application.GetResourceStream(new Uri(ChimeResourcePath, UriKind.Absolute));
            if (resource is null)
            {
                _isChimeUnavailable = true;
                LogChimeResourceMissing();
                return;
            }

            _chimeStream = resource.Stream;
            _player = new SoundPlayer(_chimeStream);
            _player.Load();
        }

        // Play ne bloque pas : la file reste affichée et interactive pendant le carillon (RG-M03-008).
        _player.Play();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Carillon d'appel injouable sur ce poste (RG-M03-008)")]
    private partial void LogChimeFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Ressource audio du carillon d'appel introuvable (GAP-M03-02)")]
    private partial void LogChimeResourceMissing();

    [LoggerMessage(Level = LogLevel.Information, Message = "Carillon d'appel du poste : {IsEnabled}")]
    private partial void LogChimePreferenceChanged(bool isEnabled);
}
