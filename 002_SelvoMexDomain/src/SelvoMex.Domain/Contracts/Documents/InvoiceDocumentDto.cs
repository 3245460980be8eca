namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// Snapshot d'une facture, alimentant le générateur de PDF.
/// </summary>
public sealed record InvoiceDocumentDto(
    int InvoiceId,
    string Number,
    DateOnly IssuedDate,
    DocumentPatientDto Patient,
    IReadOnlyList<BillingLineDto> Lines,
    long TotalCts,
    string TotalInWords,
    string? Notes);
