using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// What a caller passes to the emitter to ask for a document: the document type, the source record, the language and optional parameters.
/// </summary>
public sealed record DocumentEmissionRequest(
    DocumentType Type,
    int SourceId,
    Language Language,
    DocumentParametersDto? Parameters = null);
