/*
 * Immutable request record carrying a year and an optional quarter.
 */
namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record GenerateSocialRecapRequest(int Year, int? Quarter);
