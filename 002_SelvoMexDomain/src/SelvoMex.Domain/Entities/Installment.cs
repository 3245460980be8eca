namespace SelvoMex.Domain.Entities;

/// <summary>
/// Échéance d'un planning de paiement ; réglée quand un versement la porte (<see cref="Payment.InstallmentId"/>).
/// </summary>
public class Installment
{
    public int Id { get; set; }

    public int PaymentScheduleId { get; set; }
    public PaymentSchedule PaymentSchedule { get; set; } = null!;

    public DateOnly DueDate { get; set; }

    /// <summary>Montant attendu, en dinars.</summary>
    public decimal Amount { get; set; }
}
