// Stand-in for the GSM modem (see GsmModemStub): reads an SMS-SUBMIT PDU as the network would.
using System.Globalization;
using System.Text;

namespace SelvoMex.Stubs.GsmModem;

/// <summary>
/// Un PDU SMS-SUBMIT lu (3GPP TS 23.040) : destinataire, texte UCS-2 et en-tete de
/// concatenation (reference, total, rang) s'il y en a un.
/// </summary>
public sealed record SubmitPdu(string Number, string Text, int Reference, int Total, int Index)
{
    /// <summary>
    /// Lit <paramref name="hex"/> (centre de service compris) ; <paramref name="tpduLength"/> est la longueur
    /// annoncee par <c>AT+CMGS</c>, sans le centre de service.
    /// </summary>
    /// <exception cref="FormatException">PDU mal forme, ou de longueur differente de celle annoncee.</exception>
    public static SubmitPdu Parse(string hex, int tpduLength)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            throw new FormatException("PDU is not hexadecimal.");
        }

        var at = 0;
        byte Next() => at < bytes.Length ? bytes[at++] : throw new FormatException("PDU is truncated.");

        var serviceCentreLength = Next();
        at += serviceCentreLength;
        if (bytes.Length - at != tpduLength)
        {
            throw new FormatException("PDU length differs from the AT+CMGS length.");
        }

        var first = Next();
        if ((first & 0x03) != 0x01)
        {
            throw new FormatException("PDU is not an SMS-SUBMIT.");
        }

        var hasHeader = (first & 0x40) != 0;
        var validityFormat = (first >> 3) & 0x03;
        Next(); // TP-MR
        var digits = Next();
        var numberType = Next();
        var number = new StringBuilder();
        for (var index = 0; index < (digits + 1) / 2; index++)
        {
            var octet = Next();
            number.Append((char)('0' + (octet & 0x0F)));
            if ((octet >> 4) != 0x0F)
            {
                number.Append((char)('0' + (octet >> 4)));
            }
        }

        Next(); // TP-PID
        var coding = Next();
        at += validityFormat switch { 0 => 0, 2 => 1, _ => 7 };
        var userDataLength = Next();
        var userData = bytes.AsSpan(Math.Min(at, bytes.Length));

        int reference = 0, total = 1, part = 1, headerOctets = 0;
        if (hasHeader)
        {
            headerOctets = userData[0] + 1;
            for (var offset = 1; offset < headerOctets; offset += 2 + userData[offset + 1])
            {
                if (userData[offset] == 0x00)
                {
                    (reference, total, part) = (userData[offset + 2], userData[offset + 3], userData[offset + 4]);
                }
                else if (userData[offset] == 0x08)
                {
                    reference = (userData[offset + 2] << 8) | userData[offset + 3];
                    (total, part) = (userData[offset + 4], userData[offset + 5]);
                }
            }
        }

        // Le texte UCS-2 (le codage de GsmModemProvider) est decode ; les autres codages restent en hexadecimal.
        var text = (coding & 0x0C) == 0x08
            ? Ucs2(userData, userDataLength, headerOctets)
            : Convert.ToHexString(userData);
        var international = numberType == 0x91 ? "+" : string.Empty;
        return new SubmitPdu(international + number, text, reference, total, part);
    }

    private static string Ucs2(ReadOnlySpan<byte> userData, int length, int headerOctets)
    {
        if (length > userData.Length || (length - headerOctets) % 2 != 0)
        {
            throw new FormatException("UCS-2 user data length is wrong.");
        }

        return Encoding.BigEndianUnicode.GetString(userData[headerOctets..length]);
    }

    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Number} [{Index}/{Total}] {Text}");
}
