using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Antécédent médical d'un patient ; les antécédents critiques lèvent une alerte.</summary>
public class MedicalHistory
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public MedicalHistoryType Type { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>Alerte affichée sur le dossier (allergie, anticoagulant, grossesse…).</summary>
    public bool IsCritical { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public int? CreatedByUserId { get; set; }
}
