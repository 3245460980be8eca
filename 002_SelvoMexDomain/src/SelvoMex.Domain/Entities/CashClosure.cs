namespace SelvoMex.Domain.Entities;

/// <summary>
/// Clôture de caisse journalière ; une seule clôture active par jour, une clôture invalidée reste tracée.
/// </summary>
public class CashClosure
{
    public int Id { get; set; }

    public DateOnly ClosureDate { get; set; }

    /// <summary>Total des recettes verrouillées, en dinars.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Nombre de lignes de recette rattachées (≥ 0).</summary>
    public int LineCount { get; set; }

    public string? Notes { get; set; }

    /// <summary>Clôture invalidée par l'administrateur (renseigne alors <see cref="ReversedAtUtc"/>).</summary>
    public bool IsReversed { get; set; }
    public DateTime? ReversedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
