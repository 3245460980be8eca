using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Déclaration fiscale ou sociale (G50, G12, DAS, CASNOS…) d'une période ; son contenu est figé dès
/// la génération, seul le statut avance ensuite.
/// </summary>
public class Declaration
{
    public int Id { get; set; }
    public DeclarationType Type { get; set; }

    /// <summary>Clé de période (ex. <c>2026-03</c> pour un mois, <c>2026</c> pour une année).</summary>
    public string PeriodKey { get; set; } = string.Empty;

    public int FiscalProfileId { get; set; }

    /// <summary>Total à payer en dinars.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Contenu calculé de la déclaration (JSON).</summary>
    public string? PayloadJson { get; set; }

    public DeclarationStatus Status { get; set; }

    /// <summary>Date de dépôt.</summary>
    public DateOnly? FiledDate { get; set; }

    /// <summary>Date de paiement (jamais antérieure au dépôt).</summary>
    public DateOnly? PaidDate { get; set; }
}
