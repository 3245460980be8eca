namespace SelvoMex.App.Controls.Agenda;

/// <summary>
/// Direction in which agenda focus travels. <see cref="Earlier"/> and <see cref="Later"/>
/// walk the visible time window; the column directions jump between occupied columns and
/// never leave the window.
/// </summary>
public enum AgendaNavigationDirection
{
    /// <summary>
    /// Earlier and Later move through time and stop at the edges of the visible window.
    /// </summary>
    Earlier,
    Later,
    /// <summary>
    /// The column moves skip columns without items.
    /// </summary>
    PreviousColumn,
    NextColumn,
}

/// <summary>
/// Minimal shape the hosting module must project so the agenda never binds directly to its
/// appointment entity or to networking concerns. The key identifies a practitioner or
/// resource column for the entire time window; a null key identifies the profile blocks that
/// span every column.
/// </summary>
public interface IAgendaColumn
{
    /// <summary>Stable identity of the column. Null means the item belongs to every column.</summary>
    object? Key { get; }

    /// <summary>Header text of the column. Empty for the global item column.</summary>
    string Header { get; }

    /// <summary>
    /// Colour of the column swatch, resolved by the projection rather than hard-coded in XAML.
    /// </summary>
    string ColorHex { get; }
}

/// <summary>
/// Minimal shape the hosting module must project for an item the agenda can position and
/// navigate. Keeping the control behind an interface is what allows the same agenda to show
/// practitioner rendezvous, room blocks and technician work without the forbidden coupling.
/// </summary>
public interface IAgendaLayoutItem
{
    /// <summary>
    /// Column this item belongs to. Null means the item is global: a profile block or leave
    /// that occupies every column of the window and is rendered once per column.
    /// </summary>
    object? ColumnKey { get; }

    /// <summary>Local start of the item.</summary>
    DateTime StartAt { get; }

    /// <summary>Local end of the item.</summary>
    DateTime EndAt { get; }
}
