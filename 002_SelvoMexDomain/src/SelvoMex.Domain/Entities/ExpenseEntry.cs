namespace SelvoMex.Domain.Entities;

/// <summary>
/// Ligne du journal des charges (M08) ; figée une fois le mois clôturé, corrigée par contre-passation.
/// </summary>
public class ExpenseEntry
{
    public int Id { get; set; }

    /// <summary>Date comptable de la dépense.</summary>
    public DateOnly EntryDate { get; set; }

    public string? Label { get; set; }

    /// <summary>Référence de la pièce justificative (n° de facture, BL…).</summary>
    public string? PieceRef { get; set; }

    /// <summary>Montant TTC en dinars (jamais nul ; négatif pour une contre-passation).</summary>
    public decimal AmountTtc { get; set; }

    /// <summary>TVA déductible en dinars (|TVA| ≤ |TTC|).</summary>
    public decimal VatDeductible { get; set; }

    public int ExpenseCategoryId { get; set; }
    public ExpenseCategory ExpenseCategory { get; set; } = null!;

    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    public bool IsDeductible { get; set; }

    /// <summary>Verrouillée par la clôture mensuelle ; ne se déverrouille jamais.</summary>
    public bool IsLocked { get; set; }

    /// <summary>Dépense d'origine quand celle-ci en est la contre-passation.</summary>
    public int? ReversalOfExpenseEntryId { get; set; }
    public ExpenseEntry? ReversalOfExpenseEntry { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
