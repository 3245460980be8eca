namespace SelvoMex.Domain.Entities;

/// <summary>Ordonnance type réutilisable (modèle de lignes).</summary>
public class PrescriptionTemplate
{
    public int Id { get; set; }

    /// <summary>Nom du modèle (unique sans tenir compte de la casse ni des accents).</summary>
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public ICollection<PrescriptionTemplateLine> Lines { get; set; } = new List<PrescriptionTemplateLine>();

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
