/*
 * Immutable patient summary for documents, where the barcode and both age parts may be null.
 */
namespace SelvoMex.Domain.Contracts.Documents;

public sealed record DocumentPatientDto(
    string FullName,
    string? Barcode,
    int? AgeYears,
    int? AgeMonths);
