using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// A label carried in both French and Arabic; the caller picks the text
/// for the language it needs.
/// </summary>
public sealed record LocalizedLabel(string Fr, string Ar)
{
    /// <summary>Returns the label for a language, falling back to French if Arabic is blank.</summary>
    public string For(Language language) =>
        language == Language.Ar && !string.IsNullOrWhiteSpace(Ar) ? Ar : Fr;
}

/// <summary>One row of the printable ledger book. Amounts in cts.</summary>
public sealed record LedgerLineDto(
    int OrderNumber,
    DateOnly Date,
    string Label,
    PaymentMethod? Method,
    LocalizedLabel Category,
    long AmountCts);

/// <summary>The payload behind the printable monthly income/expense journal.</summary>
public sealed record LedgerBookDocumentDto(
    int Year,
    int Month,
    bool IsLocked,
    IReadOnlyList<LedgerLineDto> RevenueLines,
    long RevenueTotalCts,
    IReadOnlyList<LedgerLineDto> ExpenseLines,
    long ExpenseTotalCts,
    DateOnly IssuedOn);

/// <summary>The payload behind a printable medical certificate.</summary>
public sealed record MedicalCertificateDocumentDto(
    int ConsultationId,
    DocumentPatientDto Patient,
    string PractitionerName,
    DateOnly ConsultationDate,
    TimeOnly StartTime,
    TimeOnly EndTime,
    DateOnly IssuedOn);
