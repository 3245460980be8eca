namespace SelvoMex.Domain.Entities;

/// <summary>
/// Ligne chiffrée d'une facture ; un acte réalisé ne figure que sur une seule ligne.
/// </summary>
public class InvoiceLine
{
    public int Id { get; set; }

    public int InvoiceId { get; set; }

    /// <summary>Acte réalisé facturé (unique parmi les lignes quand renseigné).</summary>
    public int? PerformedActId { get; set; }

    public string Label { get; set; } = string.Empty;

    /// <summary>Acte du catalogue (fournit le libellé arabe), le cas échéant.</summary>
    public int? DentalActId { get; set; }
    public DentalAct? DentalAct { get; set; }

    /// <summary>Dent (FDI) concernée, si la ligne vise une dent précise.</summary>
    public int? ToothNumber { get; set; }

    public double Quantity { get; set; }

    /// <summary>Prix unitaire, en dinars.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Total de la ligne, en dinars.</summary>
    public decimal LineTotal { get; set; }
}
