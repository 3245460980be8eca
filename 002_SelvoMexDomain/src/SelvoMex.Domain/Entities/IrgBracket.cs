namespace SelvoMex.Domain.Entities;

/// <summary>
/// Tranche du barème annuel de l'IRG, versionnée par date d'effet. Bornes en dinars.
/// </summary>
public class IrgBracket
{
    public int Id { get; set; }
    public decimal LowerBound { get; set; }

    /// <summary>Borne haute ; <c>null</c> pour la dernière tranche.</summary>
    public decimal? UpperBound { get; set; }

    /// <summary>Taux de la tranche, en pourcentage.</summary>
    public double Rate { get; set; }

    public DateOnly StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
