/*
 * Accepts a password only with at least eight characters, one letter and one digit.
 */
namespace SelvoMex.Services.Security;

public static class PasswordPolicy
{
    public const int MinimumLength = 8;

    public static bool IsSatisfiedBy(string password) =>
        !string.IsNullOrEmpty(password)
        && password.Length >= MinimumLength
        && password.Any(char.IsLetter)
        && password.Any(char.IsDigit);
}
