using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Audio;

/// <summary>
/// <para>Annonce vocale locale des appels (BR-051/052) : le poste répète à voix haute le numéro appelé,
/// en plus du carillon et du flash. Action locale au poste, sans source de vérité serveur (PATTERN-M03-003).</para>
/// <para>Les phrases viennent des enregistrements fournis (<c>Assets/voice</c>) en priorité, sous la forme
/// <c>voice/{langue}/{numéro}.wav</c>. À défaut — aucun fichier pour ce numéro — le moteur de synthèse du
/// poste prend le relais sur le modèle <c>WaitingRoom_Call_Announcement</c>.</para>
/// <para>Best effort total : un moteur de synthèse absent, une voix manquante pour la langue ou une exception
/// du moteur n'empêchent pas la file de s'afficher ni le carillon de jouer — l'annonce ne dégrade jamais
/// l'affichage, qui reste l'information fiable.</para>
/// </summary>
public partial class CallAnnouncerService : ICallAnnouncerService, IDisposable
{
    /// <summary>Clé du modèle d'annonce quand le fichier d'un numéro manque — un seul argument, le numéro.</summary>
    private const string AnnouncementKey = "WaitingRoom_Call_Announcement";

    /// <remarks>
    /// Racine des fichiers d'annonce, un sous-dossier par langue applicative (<c>fr</c>, <c>ar</c>),
    /// un fichier par numéro.
    /// </remarks>
    private static readonly string ClipRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "voice");

    private readonly UiSettingsStore _settings;
    private readonly LocalizationService _localization;
    private readonly ILogger<CallAnnouncerService> _logger;
    /// <summary>
    /// Tickets queued or being spoken. A ticket in this set is not announced again until its clip
    /// ends or its prompt completes.
    /// </summary>
    private readonly HashSet<int> _pendingTickets = [];
    /// <summary>
    /// Maps each synthesis prompt to its ticket, so that SpeakCompleted can release that ticket
    /// from the pending set. All three collections are guarded by _pendingGate.
    /// </summary>
    private readonly Dictionary<Prompt, int> _promptTickets = [];
    private readonly Lock _pendingGate = new();

    /// <summary>
    /// Fichiers d'annonce en attente, protégés par <see cref="_pendingGate"/>. Joués l'un après l'autre sur
    /// une <see cref="Task"/> du pool, comme <see cref="SpeechSynthesizer"/> enchaîne ses phrases : une rafale
    /// n'interrompt ni ne mélange la phrase en cours.
    /// </summary>
    private readonly Queue<(string Path, int Ticket)> _clipQueue = new();

    /// <summary>
    /// True while a drain task runs. It is only set or cleared under _pendingGate, so at most one
    /// task plays clips at a time.
    /// </summary>
    private bool _isDrainingClips;

    private SpeechSynthesizer? _synthesizer;
    /// <summary>
    /// Latched once engine creation fails and never reset: later calls skip synthesis without
    /// retrying.
    /// </summary>
    private bool _isEngineUnavailable;
    /// <summary>
    /// Language of the voice currently selected on the engine. A change of application language
    /// forces a new lookup.
    /// </summary>
    private string? _selectedVoiceLanguage;
    private bool _isAnnouncementEnabled;

    /// <summary>Numéro prononcé par l'essai de la voix depuis les réglages.</summary>
    private const int SampleTicketNumber = 12;

    public CallAnnouncerService(
        UiSettingsStore settings,
        LocalizationService localization,
        ILogger<CallAnnouncerService> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _localization = localization;
        _logger = logger;
        // The preference is read once here. Later changes go through SetEnabled.
        _isAnnouncementEnabled = settings.Load().IsCallAnnouncementEnabled;
    }

    public bool IsEnabled => _isAnnouncementEnabled;

    /// <summary>
    /// Disponibilité de la voix dans la langue courante : un enregistrement fourni prime, à défaut le moteur
    /// de synthèse du poste.
    /// </summary>
    /// <remarks>
    /// <c>virtual</c> : un test peut la positionner sans dépendre des voix installées du poste.
    /// </remarks>
    public virtual bool IsVoiceAvailable => HasClips(CurrentLanguageTag) || FindVoice(CurrentLanguageTag) is not null;

    /// <summary>
    /// Sous-dossier du jeu de fichiers sonores : la langue applicative — <see cref="SelectVoice"/> en dépend aussi.
    /// </summary>
    private string CurrentLanguageTag => _localization.CurrentLanguage == Domain.Enums.Language.Ar ? "ar" : "fr";

    public void Announce(int ticketNumber)
    {
        // Zero and negative numbers are never announced.
        if (!IsEnabled || ticketNumber <= 0)
        {
            return;
        }

        lock (_pendingGate)
        {
            // Numéro déjà en file ou en cours de lecture : l'affichage se rafraîchit plusieurs fois par
            // minute (BR-046) et un même appel revient, le poste annonce une seule fois (GAP-M03-013).
            if (_pendingTickets.Contains(ticketNumber))
            {
                return;
            }
        }

        try
        {
            // The text is built even when a clip will play, because only the synthesis fallback
            // uses it.
            var text = _localization.GetFormattedString(AnnouncementKey, ticketNumber.ToString(CultureInfo.InvariantCulture));
            lock (_pendingGate)
            {
                // The ticket is marked pending before anything plays. The drain task or the
                // completion handler may remove it at any moment, so adding it afterwards could
                // leave it stuck in the set and silence that number for good.
                _pendingTickets.Add(ticketNumber);
            }

            // Le fichier d'annonce prime sur la synthèse (RG-M03-012) : moteur de synthèse du poste sinon.
            if (!SpeakTicket(ticketNumber, text))
            {
                // Nothing was played or queued: release the ticket so the next refresh can try
                // again.
                ForgetPending(ticketNumber);
            }
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or NotSupportedException
            or FormatException)
        {
            ForgetPending(ticketNumber);
            LogAnnouncementFailed(ex);
        }
    }

    public void SetEnabled(bool isEnabled)
    {
        // Load then `with` keeps every other stored setting. The setting is persisted before the
        // in-memory flag changes.
        _settings.Save(_settings.Load() with { IsCallAnnouncementEnabled = isEnabled });
        _isAnnouncementEnabled = isEnabled;
        LogAnnouncementPreferenceChanged(isEnabled);
    }

    /// <summary>
    /// Ignores IsEnabled and the duplicate check, so the voice can be tried while announcements are
    /// off.
    /// </summary>
    public bool TrySpeakSample()
    {
        try
        {
            var text = _localization.GetFormattedString(
                AnnouncementKey,
                SampleTicketNumber.ToString(CultureInfo.InvariantCulture));
            return SpeakTicket(SampleTicketNumber, text);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or NotSupportedException
            or FormatException)
        {
            LogAnnouncementFailed(ex);
            return false;
        }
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

        if (_synthesizer is not null)
        {
            // Detached before disposal so this instance's handler stops receiving completions.
            _synthesizer.SpeakCompleted -= OnSpeakCompleted;
            _synthesizer.Dispose();
            _synthesizer = null;
        }

        _pendingTickets.Clear();
        _promptTickets.Clear();
    }

    protected virtual bool SpeakTicket(int ticketNumber, string text)
    {
        // Le fichier du numéro prime sur la synthèse (RG-M03-012).
        if (TryPlayClip(ticketNumber))
        {
            return true;
        }

        if (_isEngineUnavailable)
        {
            return false;
        }

        // Creates the engine on first use only.
        var synthesizer = EnsureSynthesizer();
        // No engine or no voice for the language: false tells Announce to release the ticket.
        if (synthesizer is null || !SelectVoice(synthesizer))
        {
            return false;
        }

        // A new Prompt per call, so its completion maps back to exactly this ticket.
        var prompt = new Prompt(text);
        lock (_pendingGate)
        {
            // Registered before SpeakAsync so a fast completion always finds its ticket.
            _promptTickets[prompt] = ticketNumber;
        }

        // Queued behind earlier prompts; the engine speaks them in order.
        synthesizer.SpeakAsync(prompt);
        return true;
    }

    private SpeechSynthesizer? EnsureSynthesizer()
    {
        if (_synthesizer is not null)
        {
            return _synthesizer;
        }

        try
        {
            _synthesizer = new SpeechSynthesizer();
            _synthesizer.SetOutputToDefaultAudioDevice();
            _synthesizer.SpeakCompleted += OnSpeakCompleted;
            return _synthesizer;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // Plateforme non prise en charge : PlatformNotSupportedException (un NotSupportedException) ;
            // un moteur introuvable lève InvalidOperationException. Le poste s'affiche sans voix — jamais une erreur visible.
            _isEngineUnavailable = true;
            LogSpeechEngineUnavailable(ex);
            return null;
        }
    }

    private bool SelectVoice(SpeechSynthesizer synthesizer)
    {
        // Une voix déjà active pour cette langue ne repasse jamais par la recherche parmi les installées.
        var languageTag = CurrentLanguageTag;
        // Same language as last time: the voice set earlier is still active on the engine.
        if (_selectedVoiceLanguage == languageTag)
        {
            return true;
        }

        var voice = FindVoice(languageTag);
        if (voice is null)
        {
            LogVoiceMissing(languageTag);
            return false;
        }

        synthesizer.SelectVoice(voice);
        _selectedVoiceLanguage = languageTag;
        return true;
    }

    private string? FindVoice(string languageTag)
    {
        // May create the engine, for example when IsVoiceAvailable is read with no clips present.
        var synthesizer = EnsureSynthesizer();
        if (synthesizer is null)
        {
            return null;
        }

        // Code ISO 639-1 à deux lettres ("fr", "ar"), comparé sans tenir compte de la casse.
        foreach (var installed in synthesizer.GetInstalledVoices())
        {
            // The first enabled match wins. "fr-FR" and "fr-CA" both match "fr".
            if (installed.Enabled
                && string.Equals(installed.VoiceInfo.Culture.TwoLetterISOLanguageName, languageTag, StringComparison.OrdinalIgnoreCase))
            {
                return installed.VoiceInfo.Name;
            }
        }

        return null;
    }

    private void OnSpeakCompleted(object? sender, SpeakCompletedEventArgs e)
    {
        if (e?.Prompt is null)
        {
            return;
        }

        lock (_pendingGate)
        {
            // Prompts not in the map, such as a sample already removed, are ignored.
            if (_promptTickets.Remove(e.Prompt, out var ticketNumber))
            {
                _pendingTickets.Remove(ticketNumber);
            }
        }
    }

    private void ForgetPending(int ticketNumber)
    {
        lock (_pendingGate)
        {
            _pendingTickets.Remove(ticketNumber);
        }
    }

    /// <summary>
    /// Fichier d'annonce du numéro dans la langue courante, <c>null</c> s'il manque : l'appelant retombe
    /// alors sur la synthèse du poste.
    /// </summary>
    private string? FindClip(int ticketNumber)
    {
        // Ticket 7 in Arabic gives {ClipRoot}/ar/7.wav. The invariant culture keeps the digits
        // ASCII whatever the UI culture.
        var path = Path.Combine(
            ClipRoot,
            CurrentLanguageTag,
            ticketNumber.ToString(CultureInfo.InvariantCulture) + ".wav");
        return File.Exists(path) ? path : null;
    }

    private static bool HasClips(string languageTag)
    {
        var directory = Path.Combine(ClipRoot, languageTag);
        // Any .wav counts, so a voice can be reported available while a given number has no file.
        // That number then falls back to synthesis.
        return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.wav").Any();
    }

    private bool TryPlayClip(int ticketNumber)
    {
        var path = FindClip(ticketNumber);
        if (path is null)
        {
            return false;
        }

        lock (_pendingGate)
        {
            // The enqueue and the flag check share one lock with the drain loop's empty check. A
            // clip either reaches the running drainer or starts a new one; it is never stranded.
            _clipQueue.Enqueue((path, ticketNumber));
            if (_isDrainingClips)
            {
                // Déjà en route : cette annonce attend son tour, la phrase encore en cours garde la voix.
                return true;
            }

            _isDrainingClips = true;
        }

        // Not awaited: true means queued, not played.
        _ = Task.Run(DrainClipQueue);
        return true;
    }

    /// <summary>
    /// Joue les fichiers dans l'ordre d'enfilement, hors du thread appelant — <see cref="SoundPlayer.PlaySync"/>
    /// bloque le temps d'une phrase (RG-M03-012).
    /// </summary>
    private void DrainClipQueue()
    {
        // Runs until the queue is seen empty under the lock, then clears the flag before leaving.
        while (true)
        {
            (string Path, int Ticket) clip;
            lock (_pendingGate)
            {
                if (_clipQueue.Count == 0)
                {
                    _isDrainingClips = false;
                    return;
                }

                clip = _clipQueue.Dequeue();
            }

            try
            {
                using var player = new SoundPlayer(clip.Path);
                // Blocks this pool thread for the length of the clip, which keeps clips strictly
                // one after another.
                player.PlaySync();
            }
            catch (Exception ex) when (
                ex is IOException
                or InvalidOperationException
                or TimeoutException
                or NotSupportedException
                or UnauthorizedAccessException)
            {
                // RG-M03-014 : un lecteur en cours ou un fichier verrouillé fait échouer le son, pas l'appel.
                LogAnnouncementFailed(ex);
            }
            finally
            {
                // Retiré une fois joué : l'appel restant sur l'affichage (RG-M03-011) se rafraîchit plusieurs
                // fois par minute (BR-046) sans être annoncé à chaque fois (RG-M03-013).
                ForgetPending(clip.Ticket);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Annonce vocale de l'appel impossible sur ce poste")]
    private partial void LogAnnouncementFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Moteur de synthese vocale indisponible sur ce poste")]
    private partial void LogSpeechEngineUnavailable(Exception exception);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Aucune voix installee pour la langue {LanguageTag} : l'appel reste sonore et visuel, sans annonce")]
    private partial void LogVoiceMissing(string languageTag);

    [LoggerMessage(Level = LogLevel.Information, Message = "Annonce vocale de l'appel sur ce poste : {IsEnabled}")]
    private partial void LogAnnouncementPreferenceChanged(bool isEnabled);
}
