namespace SelvoMex.Domain.Entities;

/// <summary>
/// Salarié du cabinet (paie, CNAS, IRG).
/// </summary>
public class Employee
{
    public int Id { get; set; }
    public string LastName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;

    /// <summary>Poste occupé.</summary>
    public string Position { get; set; } = string.Empty;

    /// <summary>Numéro de sécurité sociale (CNAS).</summary>
    public string? SocialSecurityNumber { get; set; }

    public DateOnly HireDate { get; set; }

    /// <summary>Salaire de poste mensuel en dinars (assiette CNAS).</summary>
    public decimal PostSalary { get; set; }

    /// <summary>Indemnités mensuelles en dinars.</summary>
    public decimal Allowances { get; set; }

    public bool IsActive { get; set; } = true;
}
