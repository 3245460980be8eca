namespace SelvoMex.Domain.Entities;

/// <summary>
/// Facture d'un patient, composée d'actes réalisés.
/// </summary>
public class Invoice
{
    public int Id { get; set; }

    public string Number { get; set; } = string.Empty;

    public DateOnly IssuedDate { get; set; }

    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;

    /// <summary>Total de la facture, en dinars.</summary>
    public decimal TotalAmount { get; set; }

    public string? Notes { get; set; }

    public ICollection<InvoiceLine> Lines { get; set; } = new List<InvoiceLine>();
}
