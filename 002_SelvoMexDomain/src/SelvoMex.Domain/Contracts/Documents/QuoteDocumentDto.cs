namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// Snapshot d'un devis, alimentant le générateur de PDF.
/// </summary>
public sealed record QuoteDocumentDto(
    int QuoteId,
    string Number,
    int Version,
    DateOnly IssuedDate,
    DocumentPatientDto Patient,
    string PlanLabel,
    IReadOnlyList<BillingLineDto> Lines,
    long TotalCts,
    string TotalInWords,
    int ValidityDays);
