namespace SelvoMex.Domain.Enums;

/// <summary>State of a treatment plan.</summary>
public enum TreatmentPlanStatus
{
    /// <summary>Being prepared.</summary>
    Draft = 1,

    /// <summary>Accepted by the patient.</summary>
    Accepted = 2,

    /// <summary>Under way.</summary>
    InProgress = 3,

    /// <summary>Finished.</summary>
    Completed = 4,

    /// <summary>Abandoned.</summary>
    Abandoned = 5
}
