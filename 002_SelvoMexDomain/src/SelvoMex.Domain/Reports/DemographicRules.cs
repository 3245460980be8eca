namespace SelvoMex.Domain.Reports;

/// <summary>
/// Règles démographiques partagées par le tableau de bord et les rapports : un patient
/// est un enfant tant qu'il n'a pas atteint <see cref="AdultAgeYears"/> ans.
/// </summary>
public static class DemographicRules
{
    /// <summary>Âge (en années révolues) à partir duquel un patient compte comme adulte.</summary>
    public const int AdultAgeYears = 16;

    /// <summary>
    /// Date de naissance limite à la date de référence : un patient né strictement après
    /// cette date est un enfant ; sans date de naissance, il compte comme adulte.
    /// </summary>
    public static DateOnly ChildCutoff(DateOnly reference) => reference.AddYears(-AdultAgeYears);
}
