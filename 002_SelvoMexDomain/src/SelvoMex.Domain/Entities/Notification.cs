using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Notification affichée dans le centre de notifications (M12), issue d'un rappel ou d'une alerte directe.
/// </summary>
public class Notification
{
    public int Id { get; set; }

    /// <summary>Rappel d'origine ; <c>null</c> pour une alerte directe (stock, sauvegarde, fiscal…).</summary>
    public int? ReminderId { get; set; }

    public ReminderCategory Category { get; set; }
    public string Title { get; set; } = string.Empty;
    public NotificationStatus Status { get; set; }

    /// <summary>Fin du report (heure locale) d'une notification différée.</summary>
    public DateTime? SnoozedUntil { get; set; }

    /// <summary>Alerte persistante, réaffichée tant que la cause subsiste.</summary>
    public bool IsPersistent { get; set; }

    /// <summary>Rôles autorisés (valeurs de <see cref="UserRole"/> séparées par des virgules) ; <c>null</c> = tous.</summary>
    public string? RestrictedToRoles { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
