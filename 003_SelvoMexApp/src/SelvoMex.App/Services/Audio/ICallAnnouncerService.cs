namespace SelvoMex.App.Services.Audio;

/// <summary>
/// Oral announcement of the patient being called — the "microphone call" the cabinet asked for
/// ("m3allem, lappeler à haute voix stp"). The bell (<see cref="ICallChimeService"/>) makes
/// people look up; this names WHO to go into the office, hands where they are occupied.
/// French only (plan of record) — one ticket number, one sentence, well-known words read
/// phonetically. Practitioner assignment is not rendered in this desktop queue (§14.2).
/// </summary>
public interface ICallAnnouncerService
{
    /// <summary>
    /// Speaks «Ticket numéro {n}.» with high-priority preemption (a quick rapid-fire call preempts
    /// the previous one instead of queueing, so a second call mid-announcement is heard).
    /// Silent — never a dialog — when the toggle is off or no French voice is installed; ShowPatient
    /// must keep working when the machine has no voice.
    /// </summary>
    void Announce(int ticketNumber);

    /// <summary>Toggle, persisted per machine in <c>%APPDATA%\FinClinic\settings.json</c>; off by default.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// False on a machine without a French SAPI voice (many Windows 10 installs ship English only;
    /// a voice per machine would fix it but there is no LAN push mechanism) — the settings page
    /// explains that honestly and the chime stays the only bell.
    /// </summary>
    bool IsVoiceAvailable { get; }

    /// <summary>
    /// Test button: speaks a fixed sample with the NEW value without persisting or announcing a real
    /// ticket. True when a voice handled it; the settings page reports the truth — a missing voice
    /// never fails silently disguised as "saved".
    /// </summary>
    bool TrySpeakSample();

    /// <summary>
    /// Updates and persists the toggle; turning it off preempts an announcement in progress (a
    /// «Ticket numéro 47» voice out of nowhere while disabling would be worse than silence).
    /// </summary>
    void SetEnabled(bool isEnabled);
}
