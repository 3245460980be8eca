/*
 * Checks that a character span holds only ASCII hex digits, either case.
 */
namespace SelvoMex.Services.Security;

internal static class HexSpanExtensions
{
    internal static bool ContainsOnlyHexDigits(this ReadOnlySpan<char> value)
    {
        foreach (var character in value)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return false;
            }
        }

        // An empty span also returns true.
        return true;
    }
}
