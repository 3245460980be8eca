namespace SelvoMex.Domain.Entities;

/// <summary>
/// Verrou fiscal d'un mois clôturé (append-only) : un mois clos ne se rouvre pas.
/// </summary>
public class FiscalPeriodLock
{
    public int Id { get; set; }
    public int Year { get; set; }

    /// <summary>Mois clôturé (1 à 12).</summary>
    public int Month { get; set; }
}
