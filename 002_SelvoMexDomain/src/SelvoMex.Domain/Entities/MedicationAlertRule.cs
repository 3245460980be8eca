using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Règle d'alerte d'une DCI : interaction avec une autre DCI ou avec un antécédent (RG-M04-016/017).</summary>
public class MedicationAlertRule
{
    public int Id { get; set; }

    /// <summary>DCI déclenchante.</summary>
    public string Inn { get; set; } = string.Empty;

    /// <summary>DCI en interaction ; <c>null</c> si la règle vise un antécédent.</summary>
    public string? TargetInn { get; set; }

    /// <summary>Type d'antécédent visé ; <c>null</c> si la règle vise une DCI.</summary>
    public MedicalHistoryType? TargetHistoryType { get; set; }

    public AlertSeverity Severity { get; set; }

    public string MessageFr { get; set; } = string.Empty;
    public string MessageAr { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
}
