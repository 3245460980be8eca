/*
 * Pins the SMS helpers. They reduce a raw phone number to a ten-digit mobile or null, and detect
 * whether a body fits the GSM-7 alphabet. They count segments and the room left under either
 * encoding, check and substitute template variables, and apply the fixed formats for balance, date
 * and time. Each theory feeds its rows straight into one static SmsRules member, so the rows act
 * as a specification of its edge cases.
 */
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Domain;

public class SmsRulesTests
{
    /// <summary>
    /// Spaces, parentheses, dashes and dots are dropped, and a +213, 00213 or bare 213 country
    /// prefix becomes a leading 0. Every accepted row ends as 05, 06 or 07 plus eight digits. A '+'
    /// in the middle of the number rejects the whole input instead of being stripped.
    /// </summary>
    [Theory]
    [InlineData("0551234567", "0551234567")]
    [InlineData("0551 23 45 67", "0551234567")]
    [InlineData("(0661) 23-45.67", "0661234567")]
    [InlineData("+213 551 23 45 67", "0551234567")]
    [InlineData("00213 771234567", "0771234567")]
    [InlineData("213551234567", "0551234567")]
    [InlineData("0451234567", null)]     // not a mobile prefix
    [InlineData("055123456", null)]      // too short
    [InlineData("05512345678", null)]    // too long
    [InlineData("2130551234567", null)]  // bare 213 only on a 12-digit number
    [InlineData("05+51234567", null)]
    [InlineData("   ", null)]
    [InlineData(null, null)]
    public void NormalizePhone_reduces_to_an_algerian_mobile_or_null(string? raw, string? expected)
    {
        Assert.Equal(expected, SmsRules.NormalizePhone(raw));
    }

    /// <summary>
    /// Empty and null count as GSM-7. Extension-table characters such as ^{}\[~]|€ are accepted.
    /// Lowercase ç, the backtick, Arabic script and emoji fall outside both tables, so they are not
    /// GSM-7.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData(null, true)]
    [InlineData("Bonjour é à ù Ç Ø ß ¿ @£$¥\r\n", true)]
    [InlineData("^{}\\[~]|€", true)]
    [InlineData("ç", false)]
    [InlineData("`", false)]
    [InlineData("مرحبا", false)]
    [InlineData("RDV 😀", false)]
    public void IsGsm7_accepts_only_the_basic_and_extension_tables(string? body, bool expected)
    {
        Assert.Equal(expected, SmsRules.IsGsm7(body));
    }

    // GSM-7: 160 single / 153 per part, extension characters cost 2; UCS-2: 70 / 67, every unit costs 1.
    [Theory]
    [InlineData("", "a", 0, 1, 160)]
    [InlineData("", "a", 160, 1, 0)]
    [InlineData("", "a", 161, 2, 145)]
    [InlineData("", "a", 306, 2, 0)]
    [InlineData("", "a", 307, 3, 152)]
    [InlineData("", "a", 459, 3, 0)]
    [InlineData("", "a", 460, 4, 152)]
    [InlineData("", "€", 80, 1, 0)]
    [InlineData("a", "€", 80, 2, 145)]
    [InlineData("", "س", 70, 1, 0)]
    [InlineData("", "س", 71, 2, 63)]
    [InlineData("€", "س", 69, 1, 0)]
    [InlineData("", "س", 201, 3, 0)]
    [InlineData("", "س", 202, 4, 66)]
    public void Segment_count_remaining_room_and_limit(string prefix, string unit, int repeat, int segments, int remaining)
    {
        // Body length is prefix plus repeat copies of unit. GSM-7: 161 'a' needs two 153-septet
        // parts, leaving 153 − 8 = 145; 80 '€' cost 2 each and fill exactly 160. UCS-2: 71 Arabic
        // letters make two 67-unit parts, leaving 67 − 4 = 63; 202 letters need a fourth part
        // holding 1, leaving 66. An empty body still counts as one segment with 160 free.
        var body = prefix + string.Concat(Enumerable.Repeat(unit, repeat));

        Assert.Equal(segments, SmsRules.CountSegments(body));
        Assert.Equal(remaining, SmsRules.RemainingInLastSegment(body));
        // The expected flag is derived from MaxSegments rather than a literal, so these rows stay
        // correct whatever that limit is set to.
        Assert.Equal(segments > SmsRules.MaxSegments, SmsRules.ExceedsSegmentLimit(body));
    }

    /// <summary>
    /// Name matching is case-sensitive: {patientname} is reported but {PatientName} is not. Tokens
    /// like {1x}, {} and {Clinic Name} are not treated as variables at all. A repeated unknown name
    /// appears once, in first-seen order.
    /// </summary>
    [Theory]
    [InlineData("{PatientName} {Foo} {Foo} {bar} {Date}", "Foo|bar")]
    [InlineData("{patientname} {ClinicPhone}", "patientname")]
    [InlineData("{1x} {} {Clinic Name} {Balance}", "")]
    [InlineData("", "")]
    [InlineData(null, "")]
    public void FindUnknownVariables_reports_each_undeclared_name_once_in_order(string? body, string expected)
    {
        Assert.Equal(expected, string.Join("|", SmsRules.FindUnknownVariables(body)));
    }

    [Theory]
    [InlineData("Bonjour {PatientName}, RDV le {Date} à {Time}. Solde {Balance} {Unknown}",
        "Bonjour Amine, RDV le 05/03/2025 à . Solde  {Unknown}")]
    [InlineData("{patientName}", "{patientName}")]
    [InlineData("", "")]
    [InlineData(null, "")]
    public void Resolve_substitutes_declared_variables_and_leaves_unknown_ones(string? body, string expected)
    {
        // A declared variable that is absent ({Time}) or null ({Balance}) resolves to empty text.
        // An undeclared or wrong-case token stays literally in the body.
        var values = new Dictionary<string, string?> { ["PatientName"] = "Amine", ["Date"] = "05/03/2025", ["Balance"] = null };

        Assert.Equal(expected, SmsRules.Resolve(body, values));
    }

    [Fact]
    public void Resolve_rejects_missing_values()
    {
        // A null value map is refused even when the body contains no variables.
        Assert.Throws<ArgumentNullException>(() => SmsRules.Resolve("x", null!));
    }

    /// <summary>
    /// The amount uses the money format ("1 234,50"), and only the currency suffix changes with the
    /// language; −5 centimes gives "-0,05 DA".
    /// </summary>
    [Theory]
    [InlineData(123450L, Language.Fr, "1\u202F234,50 DA")]
    [InlineData(123450L, Language.Ar, "1\u202F234,50 دج")]
    [InlineData(-5L, Language.Fr, "-0,05 DA")]
    public void FormatBalance_appends_the_language_dinar_suffix(long amountCts, Language language, string expected)
    {
        Assert.Equal(expected, SmsRules.FormatBalance(amountCts, language));
    }

    [Fact]
    public void FormatDate_and_FormatTime_use_the_invariant_advice_forms()
    {
        // Dates are zero-padded day/month/year; times are zero-padded 24-hour hours and minutes.
        Assert.Equal("05/03/2025", SmsRules.FormatDate(new DateOnly(2025, 3, 5)));
        Assert.Equal("09:05", SmsRules.FormatTime(new TimeOnly(9, 5)));
        Assert.Equal("18:30", SmsRules.FormatTime(new TimeOnly(18, 30)));
    }
}
