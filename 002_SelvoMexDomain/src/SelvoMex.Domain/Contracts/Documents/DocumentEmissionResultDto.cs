using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// The row a caller gets back from the emitter.
/// 
/// <paramref name="WasAlreadyEmitted"/> tells the caller whether the document it asked for had already been issued and was returned as-is.
/// </summary>
public sealed record DocumentEmissionResultDto(
    int DocumentId,
    string Number,
    DocumentPayloadDto Payload,
    bool WasAlreadyEmitted);
