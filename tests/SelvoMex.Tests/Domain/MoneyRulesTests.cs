/*
 * Pins the culture-independent money format and the French spelling of amounts. The first theory
 * installs a culture whose group, decimal and minus signs all differ from the expected output,
 * then checks that the centime and dinar entry points both give the same fixed string, restoring
 * the culture afterwards. The spelling theories build up in three steps: bare integers, then dinar
 * and centime phrasing, then the full statement sentence, whose wording follows the document
 * label's gender.
 */
using System.Globalization;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Tests.Domain;

public class MoneyRulesTests
{
    // Narrow no-break space groups, comma decimals, "-n" negatives, whatever the current culture.
    [Theory]
    [InlineData(0L, "0,00")]
    [InlineData(5L, "0,05")]
    [InlineData(99L, "0,99")]
    [InlineData(123450L, "1\u202F234,50")]
    [InlineData(123456789L, "1\u202F234\u202F567,89")]
    [InlineData(100000000000L, "1\u202F000\u202F000\u202F000,00")]
    [InlineData(-123450L, "-1\u202F234,50")]
    public void MoneyFormat_FromCentimes_uses_fixed_separators_independent_of_culture(long centimes, string expected)
    {
        // Kept so the finally block can put the caller's culture back even when an assertion
        // fails; otherwise the altered separators would leak into tests that run afterwards.
        var saved = CultureInfo.CurrentCulture;
        // InvariantCulture itself is read-only, so a clone is needed before its NumberFormat can
        // be changed.
        var hostile = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // Each replacement differs from every character in the expected strings, so any use of the
        // current culture by the formatter shows up as '.', '#' or '~'.
        hostile.NumberFormat.NumberGroupSeparator = ".";
        hostile.NumberFormat.NumberDecimalSeparator = "#";
        hostile.NumberFormat.NegativeSign = "~";
        try
        {
            CultureInfo.CurrentCulture = hostile;
            // Input is a whole count of hundredths: 123450 becomes "1 234,50", with U+202F between
            // digit groups and a comma before the two decimals.
            Assert.Equal(expected, MoneyFormat.FromCentimes(centimes));
            // Dividing by 100m gives the exact decimal dinar value (123450 → 1234.50m, 5 → 0.05m),
            // so both entry points must produce identical text on every row, negatives included.
            Assert.Equal(expected, MoneyFormat.FromDinars(centimes / 100m));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    // French spelling: 17+ built from tens, "et un" only for 21..61 and 71, soixante-dix / quatre-vingt-dix,
    // quatre-vingts and cents plural only when final, mille invariable, million(s)/milliard(s) nouns.
    [Theory]
    [InlineData(0L, "zéro")]
    [InlineData(16L, "seize")]
    [InlineData(17L, "dix-sept")]
    [InlineData(19L, "dix-neuf")]
    [InlineData(20L, "vingt")]
    [InlineData(21L, "vingt et un")]
    [InlineData(22L, "vingt-deux")]
    [InlineData(61L, "soixante et un")]
    [InlineData(70L, "soixante-dix")]
    [InlineData(71L, "soixante et onze")]
    [InlineData(77L, "soixante-dix-sept")]
    [InlineData(80L, "quatre-vingts")]
    [InlineData(81L, "quatre-vingt-un")]
    [InlineData(90L, "quatre-vingt-dix")]
    [InlineData(91L, "quatre-vingt-onze")]
    [InlineData(99L, "quatre-vingt-dix-neuf")]
    [InlineData(100L, "cent")]
    [InlineData(101L, "cent un")]
    [InlineData(200L, "deux cents")]
    [InlineData(201L, "deux cent un")]
    [InlineData(280L, "deux cent quatre-vingts")]
    [InlineData(1000L, "mille")]
    [InlineData(1001L, "mille un")]
    [InlineData(2000L, "deux mille")]
    [InlineData(21000L, "vingt et un mille")]
    [InlineData(80000L, "quatre-vingt mille")]
    [InlineData(200000L, "deux cent mille")]
    [InlineData(280000L, "deux cent quatre-vingt mille")]
    [InlineData(180000L, "cent quatre-vingt mille")]
    [InlineData(1000000L, "un million")]
    [InlineData(2000000L, "deux millions")]
    [InlineData(80000000L, "quatre-vingts millions")]
    [InlineData(200000000L, "deux cents millions")]
    [InlineData(1000000000L, "un milliard")]
    [InlineData(3000000000L, "trois milliards")]
    [InlineData(1234567L, "un million deux cent trente-quatre mille cinq cent soixante-sept")]
    [InlineData(-21L, "moins vingt et un")]
    public void AmountInWords_Spell_follows_french_number_spelling(long value, string expected)
    {
        // Spell works on a plain integer with no currency word; a negative value is spelled as
        // "moins" followed by its absolute value.
        Assert.Equal(expected, AmountInWords.Spell(value));
    }

    /// <summary>
    /// FromCentimes splits the amount at 100: 150 becomes 1 dinar and 50 centimes. A zero centime
    /// part is dropped (200 → "deux dinars"), a zero dinar part is still spoken, and 0 and 1 take
    /// the singular. 8000000 is 80000 dinars, so quatre-vingt loses its s before mille.
    /// </summary>
    [Theory]
    [InlineData(0L, "zéro dinar")]
    [InlineData(100L, "un dinar")]
    [InlineData(200L, "deux dinars")]
    [InlineData(1L, "zéro dinar et un centime")]
    [InlineData(150L, "un dinar et cinquante centimes")]
    [InlineData(123456L, "mille deux cent trente-quatre dinars et cinquante-six centimes")]
    [InlineData(8000000L, "quatre-vingt mille dinars")]
    [InlineData(-250L, "moins deux dinars et cinquante centimes")]
    public void AmountInWords_FromCentimes_spells_dinars_and_centimes(long centimes, string expected)
    {
        Assert.Equal(expected, AmountInWords.FromCentimes(centimes));
    }

    [Theory]
    [InlineData("certificat médical", false, "Arrêté le présent certificat médical à la somme de : cent vingt-cinq dinars.")]
    [InlineData("attestation", true, "Arrêtée la présente attestation à la somme de : cent vingt-cinq dinars.")]
    public void AmountInWords_Statement_agrees_with_the_document_gender(string label, bool feminine, string expected)
    {
        // 12500 centimes is 125 dinars. The label is inserted verbatim, and the feminine flag
        // switches "Arrêté le présent" to "Arrêtée la présente".
        Assert.Equal(expected, AmountInWords.Statement(12500, label, feminine));
    }
}
