using System.Globalization;

namespace SelvoMex.Domain.Clinical;

/// <summary>
/// Dinar rendering. The number separators are fixed deliberately rather than taken
/// from either the invariant culture or fr-FR: an ASCII space reads as a plain word gap,
/// so the thousands separator is the narrow no-break space and the decimal separator is
/// the comma. The figures never depend on the current culture.
/// </summary>
public static class MoneyFormat
{
    /// <summary>Centimes in one dinar.</summary>
    public const long CentimesPerDinar = 100L;

    /// <summary>Narrow no-break space.</summary>
    public const string GroupSeparator = "\u202F";

    public const string DecimalSeparator = ",";

    public static string FromCentimes(long centimes)
    {
        // Decimal division keeps centimes exact: 123456 becomes 1234.56, rendered as 1 234,56 with
        // the narrow separator.
        return FromDinars((decimal)centimes / CentimesPerDinar);
    }

    /// <summary>
    /// The dinar number format: a read-only InvariantCulture clone carrying the
    /// separators above.
    /// </summary>
    public static NumberFormatInfo Dinar { get; } = CreateDinarFormat();

    public static string FromDinars(decimal dinars)
    {
        return dinars.ToString("N2", Dinar);
    }

    private static NumberFormatInfo CreateDinarFormat()
    {
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberGroupSeparator = GroupSeparator;
        format.NumberDecimalSeparator = DecimalSeparator;
        format.NumberDecimalDigits = 2;
        format.NumberGroupSizes = [3];
        // Pattern 1 puts a leading minus on negatives, e.g. -1 234,50.
        format.NumberNegativePattern = 1;
        // Read-only because this one instance is shared through the static Dinar property.
        return NumberFormatInfo.ReadOnly(format);
    }
}
