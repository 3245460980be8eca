using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Dossier patient (identité, coordonnées, antécédents, historique clinique) ; suppression logique.</summary>
public class Patient
{
    public int Id { get; set; }

    public string LastName { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public Gender? Gender { get; set; }

    public DateOnly? BirthDate { get; set; }

    /// <summary>Vrai quand la date de naissance est déduite d'un âge saisi (1er janvier de l'année).</summary>
    public bool IsBirthDateEstimated { get; set; }

    public string Phone { get; set; } = string.Empty;

    public string? Phone2 { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }

    public int? WilayaId { get; set; }

    public Wilaya? Wilaya { get; set; }

    /// <summary>Praticien référent.</summary>
    public int? PractitionerId { get; set; }

    public Practitioner? Practitioner { get; set; }

    public string? BloodType { get; set; }

    /// <summary>Numéro d'identification nationale (NIN).</summary>
    public string? NationalId { get; set; }

    /// <summary>Code-barres séquentiel du dossier (P-000001), unique.</summary>
    public string Barcode { get; set; } = string.Empty;

    public string? Notes { get; set; }

    /// <summary>Langue des SMS ; à défaut, celle du gabarit.</summary>
    public Language? SmsLanguage { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }

    public int? DeletedByUserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAtUtc { get; set; }

    public int? UpdatedByUserId { get; set; }

    /// <summary>Créance du patient (au plus une ligne), solde en cache.</summary>
    public Receivable? Receivable { get; set; }

    public ICollection<MedicalHistory> MedicalHistories { get; set; } = new List<MedicalHistory>();

    public ICollection<Consultation> Consultations { get; set; } = new List<Consultation>();

    public ICollection<ToothRecord> ToothRecords { get; set; } = new List<ToothRecord>();
}
