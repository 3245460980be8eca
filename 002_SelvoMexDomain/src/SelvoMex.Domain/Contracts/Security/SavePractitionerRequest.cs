namespace SelvoMex.Domain.Contracts.Security;

/// <summary>Cria ou actualiza um profissional.</summary>
public sealed record SavePractitionerRequest(string FullName, string? Specialty, string ColorHex, bool IsActive);
