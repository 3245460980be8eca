using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// One row of the "everything printable for this source record" query, including whether an archived file exists for it.
/// </summary>
public sealed record PrintableDocumentRowDto(
    int Id,
    DocumentType Type,
    string Number,
    Language Language,
    DateTime IssuedAtUtc,
    bool HasArchivedFile);
