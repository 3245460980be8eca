using System.Globalization;
using System.Text;

namespace SelvoMex.Domain.Clinical;

/// <summary>
/// Spells a centimes amount out in French (<c>nombre en toutes lettres</c>) for
/// attestations and certificates.
///
/// The fee is restated in words, because a figure written only in digits can
/// be raised after the patient has signed. The document prints
/// <c>arretee la presente a la somme de : ...</c> followed by this output.
///
/// The result always carries the centimes part when there is one.
/// </summary>
public static class AmountInWords
{
    // 0..16 have names of their own; 17 and above are built by SpellTens.
    private static readonly string[] Units =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
        "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize",
    };

    // 7 and 9 are not names of their own in French: sixty-ten and eighty-ten instead.
    private static readonly string[] Tens =
    {
        "", "dix", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante",
        "quatre-vingt", "quatre-vingt",
    };

    private static readonly (long Scale, string Singular, string Plural, bool Invariable)[] Scales =
    {
        (1_000_000_000, "milliard", "milliards", false),
        (1_000_000, "million", "millions", false),
        (1_000, "mille", "mille", true),
    };

    public static string FromCentimes(long centimes)
    {
        var negative = centimes < 0;
        var magnitude = Math.Abs(centimes);
        var dinars = magnitude / MoneyFormat.CentimesPerDinar;
        var rest = magnitude % MoneyFormat.CentimesPerDinar;

        var text = new StringBuilder();
        if (negative)
        {
            text.Append("moins ");
        }

        text.Append(Spell(dinars));
        text.Append(dinars <= 1 ? " dinar" : " dinars");

        if (rest > 0)
        {
            text.Append(" et ").Append(Spell(rest));
            text.Append(rest == 1 ? " centime" : " centimes");
        }

        return text.ToString();
    }

    /// <summary>The bare spelled-out number, with no currency noun.</summary>
    public static string Spell(long value)
    {
        return Spell(value, asMultiplier: false);
    }

    /// <summary>
    /// Spells <paramref name="value"/> out in French.
    ///
    /// <paramref name="asMultiplier"/> is true when the number multiplies a following
    /// "mille": cent and quatre-vingt then take no s ("deux cent mille",
    /// "quatre-vingt mille").
    /// </summary>
    public static string Spell(long value, bool asMultiplier)
    {
        if (value < 0)
        {
            return "moins " + Spell(-value, asMultiplier);
        }

        if (value < 17)
        {
            return Units[value];
        }

        if (value < 100)
        {
            return SpellTens((int)value, asMultiplier);
        }

        if (value < 1_000)
        {
            return SpellHundreds((int)value, asMultiplier);
        }

        return SpellLarge(value);
    }

    private static string SpellTens(int value, bool asMultiplier)
    {
        var tens = value / 10;
        var units = value % 10;

        // 7 and 9 are neither names of their own nor plain additions, so they get a
        // dedicated rule rather than being squeezed into the ones/tens form below.
        if (tens is 7 or 9)
        {
            var remainder = value - (tens == 7 ? 60 : 80);
            var link = remainder == 11 && tens == 7 ? " et " : "-";
            return Tens[tens] + link + Spell(remainder);
        }

        if (units == 0)
        {
            // Only quatre-vingt takes an s, and only when it does not multiply
            // what follows.
            if (tens == 8 && !asMultiplier)
            {
                return "quatre-vingts";
            }

            return Tens[tens];
        }

        // "et" joins a one to vingt through soixante ("vingt et un"); everything
        // else takes a hyphen.
        var link2 = units == 1 && tens >= 2 && tens <= 6 ? " et " : "-";
        return Tens[tens] + link2 + Units[units];
    }

    private static string SpellHundreds(int value, bool asMultiplier)
    {
        var hundreds = value / 100;
        var rest = value % 100;

        // One hundred is plain "cent", never "un cent".
        var hundred = hundreds == 1 ? "cent" : Units[hundreds] + " cent";

        if (rest == 0)
        {
            return asMultiplier ? hundred : hundred + (hundreds == 1 ? string.Empty : "s");
        }

        // Never linked with a conjunction, including after "cent" itself.
        return hundred + " " + Spell(rest, asMultiplier);
    }

    private static string SpellLarge(long value)
    {
        const int ScaleCount = 3;

        for (var index = 0; index < ScaleCount; index++)
        {
            var (scale, singular, plural, invariable) = Scales[index];
            if (value < scale)
            {
                continue;
            }

            var groups = value / scale;
            var remainder = value % scale;

            string head;
            if (invariable)
            {
                head = groups == 1 ? singular : Spell(groups, asMultiplier: true) + " " + singular;
            }
            else
            {
                // Million and milliard are nouns: "un million", "deux millions".
                head = Spell(groups) + " " + (groups == 1 ? singular : plural);
            }

            return remainder == 0 ? head : head + " " + Spell(remainder);
        }

        return Units[0];
    }

    /// <summary>
    /// The statement line a French attestation ends on, between the last clause and
    /// the signature block. <paramref name="documentLabel"/> is the noun in its
    /// right form already ("le certificat médical", "l'ordonnance"); feminine
    /// documents take "Arrêtée" rather than "Arrêté" so it agrees with them.
    /// </summary>
    public static string Statement(long centimes, string documentLabel, bool isFeminine)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            isFeminine
                ? "Arrêtée la présente {0} à la somme de : {1}."
                : "Arrêté le présent {0} à la somme de : {1}.",
            documentLabel,
            FromCentimes(centimes));
    }
}
