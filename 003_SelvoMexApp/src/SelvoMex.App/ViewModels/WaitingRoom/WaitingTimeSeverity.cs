namespace SelvoMex.App.ViewModels.WaitingRoom;

/// <summary>Attente severity thresholds per waiting-room ui-spec §L.4: Normale &lt;20 min, Attention 20-39, Critique ≥40.</summary>
public enum WaitingTimeSeverity
{
    /// <summary>Below 20 minutes — no emphasis, the wait is just shown.</summary>
    Normal = 0,

    /// <summary>20–39 minutes — the attente chip takes the warning color.</summary>
    Warning = 1,

    /// <summary>40 minutes or more — the attente chip takes the danger color, tinted row background.</summary>
    Danger = 2
}
