namespace SelvoMex.Domain.Contracts.Auth;

/// <summary>
/// Represents a request to change the authentication password of the current user.
/// </summary>
/// <param Name="CurrentPassword">The plain-text current password, required for identity verification.</param>
/// <param Name="NewPassword">The new plain-text password to set.</param>
/// <param Name="ConfirmNewPassword">The new plain-text password confirmation.</param>
public sealed record ChangePasswordRequest(
    string CurrentPassword,
    string NewPassword,
    string ConfirmNewPassword);
