namespace SelvoMex.Domain.Entities;

/// <summary>
/// Réglage clé/valeur de l'application (ex. <c>Sms.ApptReminderHour</c>).
/// </summary>
public class Setting
{
    public int Id { get; set; }

    /// <summary>Clé unique du réglage.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Valeur stockée en texte (nombres en culture invariante, JSON possible).</summary>
    public string Value { get; set; } = string.Empty;

    public DateTime UpdatedAtUtc { get; set; }
}
