namespace SelvoMex.Domain.Entities;

/// <summary>
/// Cotisation CASNOS annuelle du praticien non salarié : le calcul est figé, seul le paiement s'écrit.
/// Montants en dinars.
/// </summary>
public class CasnosAssessment
{
    public int Id { get; set; }
    public int Year { get; set; }

    /// <summary>Revenu déclaré.</summary>
    public decimal DeclaredIncome { get; set; }

    /// <summary>Assiette retenue (revenu borné par le minimum et le plafond).</summary>
    public decimal RetainedBase { get; set; }

    /// <summary>Taux appliqué, en pourcentage.</summary>
    public double Rate { get; set; }

    public decimal AmountDue { get; set; }
    public decimal AmountPaid { get; set; }

    /// <summary>Date du paiement ; obligatoire dès qu'un montant est payé.</summary>
    public DateOnly? PaymentDate { get; set; }

    /// <summary>Référence du paiement (quittance, virement…).</summary>
    public string? Reference { get; set; }
}
