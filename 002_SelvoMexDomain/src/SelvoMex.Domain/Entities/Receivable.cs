using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Créance d'un patient (une ligne par patient) : cache du solde, recalculé depuis les actes et les versements.
/// </summary>
public class Receivable
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public ReceivableStatus Status { get; set; }

    /// <summary>Solde restant dû en dinars = facturé − versé − abandonné (jamais patché, toujours recalculé).</summary>
    public decimal OutstandingBalance { get; set; }

    /// <summary>Cumul abandonné (passé en perte), en dinars.</summary>
    public decimal WrittenOffAmount { get; set; }

    public DateTime? WrittenOffAtUtc { get; set; }
    public int? WrittenOffByUserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
