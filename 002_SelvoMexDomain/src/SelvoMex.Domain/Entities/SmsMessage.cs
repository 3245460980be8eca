using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// SMS de la file d'envoi (M13) et son suivi.
/// </summary>
public class SmsMessage
{
    public int Id { get; set; }

    /// <summary>Patient destinataire ; <c>null</c> pour un numéro saisi librement.</summary>
    public int? PatientId { get; set; }
    public Patient? Patient { get; set; }

    /// <summary>Numéro normalisé du destinataire.</summary>
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>Corps résolu (variables remplacées).</summary>
    public string Body { get; set; } = string.Empty;

    public int? SmsTemplateId { get; set; }
    public SmsTemplate? SmsTemplate { get; set; }

    public SmsStatus Status { get; set; }
    public string? FailureReason { get; set; }

    /// <summary>Nombre de tentatives d'envoi déjà faites.</summary>
    public int RetryCount { get; set; }

    /// <summary>Type de l'entité à l'origine du SMS (ex. <c>Appointment</c>, <c>Receivable</c>).</summary>
    public string? LinkedEntityType { get; set; }

    public int? LinkedEntityId { get; set; }
    public DateTime? SentAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
