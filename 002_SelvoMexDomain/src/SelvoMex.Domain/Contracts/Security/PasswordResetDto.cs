namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Carries the plaintext temporary password issued by a password reset so
/// the admin can hand it to the operator.
/// </summary>
public sealed record PasswordResetDto(string TemporaryPassword);
