namespace SelvoMex.Domain.Entities;

/// <summary>Praticien du cabinet (dentiste, médecin), rattaché aux consultations, rendez-vous et ordonnances.</summary>
public class Practitioner
{
    public int Id { get; set; }

    /// <summary>Nom affiché (ex. « Dr Amine Benali »).</summary>
    public string FullName { get; set; } = string.Empty;

    public string? Specialty { get; set; }

    /// <summary>Couleur de l'agenda (#RRGGBB).</summary>
    public string? ColorHex { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }
}
