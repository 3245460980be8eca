namespace SelvoMex.Domain.Entities;

/// <summary>
/// Modèle de dépense récurrente mensuelle ; il émet un rappel, jamais une ligne comptable.
/// </summary>
public class RecurringExpenseTemplate
{
    public int Id { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>Montant TTC prévu, en dinars.</summary>
    public decimal AmountTtc { get; set; }

    public int ExpenseCategoryId { get; set; }
    public ExpenseCategory ExpenseCategory { get; set; } = null!;

    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    /// <summary>Jour d'échéance dans le mois (1 à 28).</summary>
    public int DayOfMonth { get; set; }

    /// <summary>Dernière période mensuelle générée ; <c>null</c> tant que rien n'a été généré.</summary>
    public string? LastGeneratedPeriod { get; set; }

    public bool IsActive { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
