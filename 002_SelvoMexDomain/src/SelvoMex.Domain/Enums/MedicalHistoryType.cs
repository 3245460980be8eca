namespace SelvoMex.Domain.Enums;

/// <summary>Kind of entry in a patient's medical history.</summary>
public enum MedicalHistoryType
{
    /// <summary>Allergy.</summary>
    Allergy = 1,

    /// <summary>Anticoagulant treatment.</summary>
    Anticoagulant = 2,

    /// <summary>Diabetes.</summary>
    Diabetes = 3,

    /// <summary>Cardiac condition.</summary>
    Cardiac = 4,

    /// <summary>Hypertension.</summary>
    Hypertension = 5,

    /// <summary>Asthma.</summary>
    Asthma = 6,

    /// <summary>Pregnancy.</summary>
    Pregnancy = 7,

    /// <summary>Infectious disease.</summary>
    Infectious = 8,

    /// <summary>Renal condition.</summary>
    Renal = 9,

    /// <summary>Any other history.</summary>
    Other = 10,

    /// <summary>Heart disease (other name of <see cref="Cardiac"/>).</summary>
    HeartDisease = Cardiac,

    /// <summary>Renal insufficiency (other name of <see cref="Renal"/>).</summary>
    RenalInsufficiency = Renal,

    /// <summary>Cardiac disease (other name of <see cref="Cardiac"/>).</summary>
    CardiacDisease = Cardiac,

    /// <summary>Epilepsy.</summary>
    Epilepsy = 11
}
