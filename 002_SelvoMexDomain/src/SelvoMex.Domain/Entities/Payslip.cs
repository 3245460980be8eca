using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Bulletin de paie mensuel d'un salarié ; immuable une fois validé. Montants en dinars.
/// </summary>
public class Payslip
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public Employee Employee { get; set; } = null!;
    public int Year { get; set; }

    /// <summary>Mois de paie (1 à 12).</summary>
    public int Month { get; set; }

    public decimal GrossSalary { get; set; }

    /// <summary>Assiette des cotisations CNAS.</summary>
    public decimal CnasBase { get; set; }

    /// <summary>Cotisation CNAS salariale.</summary>
    public decimal CnasEmployee { get; set; }

    /// <summary>Cotisation CNAS patronale.</summary>
    public decimal CnasEmployer { get; set; }

    /// <summary>Base imposable à l'IRG.</summary>
    public decimal IrgBase { get; set; }

    /// <summary>IRG retenu à la source.</summary>
    public decimal IrgWithheld { get; set; }

    public decimal NetPay { get; set; }

    public PayslipStatus Status { get; set; }

    /// <summary>IRG calculé par le barème de repli (faute de barème du salaire applicable).</summary>
    public bool UsedFallbackScale { get; set; }
}
