namespace SelvoMex.Domain.Entities;

/// <summary>
/// Modèle de SMS bilingue (M13), identifié par un code stable (ex. <c>APPT_REMINDER</c>).
/// </summary>
public class SmsTemplate
{
    public int Id { get; set; }

    /// <summary>Code unique, jamais modifié après création.</summary>
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Corps en français, avec variables <c>{PatientName}</c>, <c>{Date}</c>…</summary>
    public string BodyFr { get; set; } = string.Empty;

    /// <summary>Corps en arabe, mêmes variables.</summary>
    public string BodyAr { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
