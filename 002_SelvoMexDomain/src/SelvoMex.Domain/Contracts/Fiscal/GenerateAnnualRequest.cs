using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Outbound payload for
/// <c>POST /api/v1/fiscal/annual/generate</c>. Selects the period + the
/// declaration kind the doctor wants to lock. The server errors with
/// <c>FISCAL_ANNUAL_NOT_AVAILABLE</c> when the request comes in before
/// the period has closed (Janvier-Avril for the prior year) or before
/// every month has been closed (post-April for an SARL).
/// </summary>
public sealed record GenerateAnnualRequest(int Year, DeclarationType Type);
