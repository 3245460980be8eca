namespace SelvoMex.App.Services.Audio;

/// <summary>
/// The waiting-room call chime: one soft two-note bell ("ding-dong") on the machine's reception
/// speaker when someone in the waiting column is called, so the staff behind the door notices
/// without watching the screen. Synthesised in code (no audio resource in the project, single-file
/// discipline), played off the UI thread, and entirely local: nothing leaves the machine. When
/// muted the caller still moves the row — only the sound (and its 3-second animation) is skipped,
/// which is the whole contract of the toggle.
/// </summary>
public interface ICallChimeService
{
    /// <summary>Plays the chime unless it is turned off. Never blocks and never raises: no audio device or a codec failure degrades to silence.</summary>
    void Play();

    /// <summary>Toggle, persisted per machine in <c>%APPDATA%\FinClinic\settings.json</c> — the reception PC keeps its own choice after a restart.</summary>
    bool IsEnabled { get; }

    /// <summary>Updates and persists the toggle; the waiting-room page calls this from its checkbox.</summary>
    void SetEnabled(bool isEnabled);
}
