namespace SelvoMex.Domain.Entities;

/// <summary>
/// Palier du barème IRG des salaires (retenue mensuelle par tranche de salaire), importé par CSV
/// et versionné par date d'effet. Montants en dinars.
/// </summary>
public class IrgSalaryScale
{
    public int Id { get; set; }

    /// <summary>Salaire imposable mensuel, borne basse.</summary>
    public decimal From { get; set; }

    /// <summary>Borne haute ; <c>null</c> pour le dernier palier.</summary>
    public decimal? To { get; set; }

    /// <summary>Retenue IRG du palier.</summary>
    public decimal Withholding { get; set; }

    public DateOnly StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
}
