using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SelvoMex.Sms;

/// <summary>
/// Encodes SMS-SUBMIT Protocol Data Units in hexadecimal form for submission to a GSM modem.
/// </summary>
public static class SmsPdu
{
    /// <summary>
    /// Type-of-address octet for international-format numbers. Callers pass numbers without a
    /// leading plus sign.
    /// </summary>
    private const byte InternationalNumberingPlan = 0x91;
    public const string AlgeriaCountryCode = "213";

    /// <summary>
    /// SMS-SUBMIT with a relative validity period present. The header variant also sets the
    /// user-data-header-indicator bit (0x40).
    /// </summary>
    private const byte SubmitFirstOctet = 0x11;
    private const byte SubmitFirstOctetWithHeader = 0x51;
    private const byte RelativeValidityFourDays = 0xAA;
    private const byte DataCodingUcs2 = 0x08;

    /// <summary>
    /// Converts a local Algerian number with a leading zero into its international form.
    /// </summary>
    public static string ToInternational(string nationalNumber)
    {
        ArgumentException.ThrowIfNullOrEmpty(nationalNumber);
        // Only one leading zero is replaced; other input is returned unchanged. For example,
        // "0555123456" becomes "213555123456".
        return nationalNumber.StartsWith('0') ? AlgeriaCountryCode + nationalNumber[1..] : nationalNumber;
    }

    /// <summary>
    /// Encodes digits into the reversed-nibble form required by the SMS address fields.
    /// </summary>
    public static string EncodeSemiOctets(string internationalNumber)
    {
        ArgumentException.ThrowIfNullOrEmpty(internationalNumber);

        // An odd digit count is padded with F so the nibbles fill whole octets. For example,
        // "21355" becomes "1253F5".
        var padded = internationalNumber.Length % 2 == 0 ? internationalNumber : internationalNumber + 'F';
        var builder = new StringBuilder(padded.Length);
        for (var index = 0; index < padded.Length; index += 2)
        {
            builder.Append(padded[index + 1]).Append(padded[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Encodes message text as UCS-2/UTF-16 big-endian hexadecimal.
    /// </summary>
    public static string EncodeUcs2(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var builder = new StringBuilder(text.Length * 4);
        foreach (var character in text)
        {
            // Each UTF-16 unit becomes four hex digits, so 'A' gives "0041". A surrogate pair
            // yields two separate units.
            builder.Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds a single PDU and returns the byte length that must be used in the AT+CMGS command.
    /// </summary>
    public static (string Pdu, int Length) BuildSubmit(string internationalNumber, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(internationalNumber);
        ArgumentNullException.ThrowIfNull(text);

        var userData = EncodeUcs2(text);
        var builder = new StringBuilder();
        // The address length is the digit count, not the octet count. The two "00" fields are the
        // message reference and the protocol identifier.
        var withoutServiceCenter = builder
            .Append(SubmitFirstOctet.ToString("X2", CultureInfo.InvariantCulture))
            .Append("00")
            .Append(internationalNumber.Length.ToString("X2", CultureInfo.InvariantCulture))
            .Append(InternationalNumberingPlan.ToString("X2", CultureInfo.InvariantCulture))
            .Append(EncodeSemiOctets(internationalNumber))
            .Append("00")
            .Append(DataCodingUcs2.ToString("X2", CultureInfo.InvariantCulture))
            .Append(RelativeValidityFourDays.ToString("X2", CultureInfo.InvariantCulture))
            .Append((userData.Length / 2).ToString("X2", CultureInfo.InvariantCulture))
            .Append(userData)
            .ToString();

        // The leading "00" selects the modem's stored service centre. It is excluded from the
        // length because AT+CMGS counts only the octets after it.
        return ("00" + withoutServiceCenter, withoutServiceCenter.Length / 2);
    }

    /// <summary>
    /// Builds one segment of a concatenated UCS-2 message with an 8-bit SMS reference header.
    /// </summary>
    public static (string Pdu, int Length) BuildConcatenatedSubmit(
        string internationalNumber,
        string text,
        byte reference,
        byte total,
        byte index)
    {
        ArgumentException.ThrowIfNullOrEmpty(internationalNumber);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfZero(total);
        ArgumentOutOfRangeException.ThrowIfZero(index);
        // Index is 1-based and must not exceed total. Every segment of one message must share the
        // same reference.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, total);

        var userDataHeader = new StringBuilder()
            .Append("05")
            .Append("00")
            .Append("03")
            .Append(reference.ToString("X2", CultureInfo.InvariantCulture))
            .Append(total.ToString("X2", CultureInfo.InvariantCulture))
            .Append(index.ToString("X2", CultureInfo.InvariantCulture))
            .ToString();
        // The 6-octet header counts toward the user-data length written below.
        var userData = userDataHeader + EncodeUcs2(text);

        var builder = new StringBuilder();
        var withoutServiceCenter = builder
            .Append(SubmitFirstOctetWithHeader.ToString("X2", CultureInfo.InvariantCulture))
            .Append("00")
            .Append(internationalNumber.Length.ToString("X2", CultureInfo.InvariantCulture))
            .Append(InternationalNumberingPlan.ToString("X2", CultureInfo.InvariantCulture))
            .Append(EncodeSemiOctets(internationalNumber))
            .Append("00")
            .Append(DataCodingUcs2.ToString("X2", CultureInfo.InvariantCulture))
            .Append(RelativeValidityFourDays.ToString("X2", CultureInfo.InvariantCulture))
            .Append((userData.Length / 2).ToString("X2", CultureInfo.InvariantCulture))
            .Append(userData)
            .ToString();

        return ("00" + withoutServiceCenter, withoutServiceCenter.Length / 2);
    }

    /// <summary>
    /// Splits UCS-2 text into GSM modem-friendly segments. Each returned item has at most
    /// <paramref name="unitsPerSegment"/> UTF-16 units and never splits a surrogate pair.
    /// </summary>
    public static IReadOnlyList<string> SplitUcs2(string text, int unitsPerSegment = 67)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfLessThan(unitsPerSegment, 2);

        // Short text, including empty text, returns as a single unsplit item.
        if (text.Length <= unitsPerSegment)
        {
            return [text];
        }

        var segments = new List<string>();
        var offset = 0;
        while (offset < text.Length)
        {
            var count = Math.Min(unitsPerSegment, text.Length - offset);
            // Cutting after a high surrogate would split a pair, so the cut moves back one unit.
            // The minimum of 2 keeps count above zero.
            if (offset + count < text.Length && char.IsHighSurrogate(text[offset + count - 1]))
            {
                count--;
            }

            segments.Add(text[offset..(offset + count)]);
            offset += count;
        }

        return segments;
    }
}
