namespace SelvoMex.Domain.Entities;

/// <summary>
/// Planning d'échéances d'une créance (M06) ; au plus un planning ouvert par créance.
/// </summary>
public class PaymentSchedule
{
    public int Id { get; set; }

    /// <summary>Créance couverte ; <c>null</c> pour un planning isolé.</summary>
    public int? ReceivableId { get; set; }
    public Receivable? Receivable { get; set; }

    public string? Notes { get; set; }

    /// <summary>Planning soldé ou remplacé.</summary>
    public bool IsClosed { get; set; }

    public IList<Installment> Installments { get; set; } = new List<Installment>();

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
