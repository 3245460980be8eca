/*
 * Pins the exact output of SmsPdu: national number conversion, semi-octet digit encoding, UCS-2
 * hex text, single and concatenated SMS-SUBMIT PDUs with their AT+CMGS lengths, and splitting text
 * into segments. Expected values are literal hex strings, so any change to field order or padding
 * fails as a plain string mismatch.
 */
using SelvoMex.Sms;

namespace SelvoMex.Tests.Sms;

public class SmsPduEncoderTests
{
    [Theory]
    [InlineData("0551234567", "213551234567")]
    [InlineData("213551234567", "213551234567")]
    public void ToInternational_replaces_the_leading_zero_with_213(string national, string expected)
    {
        // The second case shows that a number already starting with 213 passes through unchanged.
        Assert.Equal(expected, SmsPdu.ToInternational(national));
    }

    [Theory]
    [InlineData("213551234567", "125315325476")]
    [InlineData("21355123456", "1253153254F6")]
    [InlineData("1", "F1")]
    public void EncodeSemiOctets_swaps_nibbles_and_pads_with_F(string number, string expected)
    {
        // An odd digit count is padded with F before swapping, so "1" becomes "1F" and then "F1".
        Assert.Equal(expected, SmsPdu.EncodeSemiOctets(number));
    }

    [Theory]
    [InlineData("A", "0041")]
    [InlineData("é", "00E9")]
    [InlineData("سلام", "0633064406270645")]
    [InlineData("😀", "D83DDE00")]
    [InlineData("", "")]
    public void EncodeUcs2_is_utf16_big_endian_hex(string text, string expected)
    {
        // A character outside the basic plane becomes a surrogate pair, four bytes in eight hex
        // digits, and empty text gives an empty string.
        Assert.Equal(expected, SmsPdu.EncodeUcs2(text));
    }

    // 00 (default SMSC) | 11 SUBMIT+relative VP | 00 MR | digit count | 91 | semi-octets | 00 PID | 08 UCS-2 | AA 4 days | UDL | UD.
    // The AT+CMGS length excludes the SMSC octet.
    [Theory]
    [InlineData("213551234567", "Hi", "0011000C911253153254760008AA0400480069", 18)]
    [InlineData("21355123456", "é", "0011000B911253153254F60008AA0200E9", 16)]
    [InlineData("213551234567", "", "0011000C911253153254760008AA00", 14)]
    public void BuildSubmit_lays_out_the_sms_submit_pdu(string number, string text, string expectedPdu, int expectedLength)
    {
        // For "Hi" the PDU is 19 octets (38 hex digits); leaving out the leading SMSC octet gives
        // the expected 18.
        Assert.Equal((expectedPdu, expectedLength), SmsPdu.BuildSubmit(number, text));
    }

    // First octet 51 (UDHI set); UDH 05 00 03 ref total index counted in the UDL.
    [Theory]
    [InlineData("213551234567", "Hi", 42, 2, 1, "0051000C911253153254760008AA0A0500032A020100480069", 24)]
    [InlineData("213551234567", "A", 255, 3, 3, "0051000C911253153254760008AA08050003FF03030041", 22)]
    public void BuildConcatenatedSubmit_adds_the_concatenation_header(
        string number, string text, byte reference, byte total, byte index, string expectedPdu, int expectedLength)
    {
        // For "Hi" the UDL 0A counts 6 header octets plus 4 text octets, and the 25-octet PDU
        // minus the SMSC octet gives 24.
        Assert.Equal((expectedPdu, expectedLength), SmsPdu.BuildConcatenatedSubmit(number, text, reference, total, index));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(2, 0)]
    [InlineData(2, 3)]
    public void BuildConcatenatedSubmit_rejects_an_index_outside_1_to_total(byte total, byte index)
    {
        // The cases cover a total of zero, an index of zero, and an index past the total.
        Assert.Throws<ArgumentOutOfRangeException>(() => SmsPdu.BuildConcatenatedSubmit("213551234567", "x", 1, total, index));
    }

    [Theory]
    [InlineData(0, "", 67, "0")]
    [InlineData(67, "", 67, "67")]
    [InlineData(134, "", 67, "67,67")]
    [InlineData(135, "", 67, "67,67,1")]
    [InlineData(10, "", 4, "4,4,2")]
    [InlineData(66, "😀b", 67, "66,3")] // the pair would straddle the boundary
    [InlineData(3, "😀", 4, "3,2")]
    public void SplitUcs2_cuts_at_the_unit_limit_without_splitting_a_surrogate_pair(int letters, string tail, int units, string expectedLengths)
    {
        var text = new string('a', letters) + tail;

        // With 66 letters, the emoji, and "b" there are 69 units; the pair would fill units 67 and
        // 68, so the first segment stops at 66 and leaves 3.
        var segments = SmsPdu.SplitUcs2(text, units);

        Assert.Equal(expectedLengths, string.Join(",", segments.Select(s => s.Length)));
        Assert.Equal(text, string.Concat(segments));
        // No segment may end on a high surrogate, which would mean a pair had been cut between
        // segments.
        Assert.All(segments, s => Assert.False(s.Length > 0 && char.IsHighSurrogate(s[^1])));
    }

    [Fact]
    public void SplitUcs2_rejects_a_segment_size_below_two()
    {
        // Sizes below two cannot hold a surrogate pair.
        Assert.Throws<ArgumentOutOfRangeException>(() => SmsPdu.SplitUcs2("abc", 1));
    }
}
