/*
 * Builds the bilingual print header from the cabinet identity. It produces a French block and an
 * Arabic block that share one contact line, plus a two-letter monogram, and copies the logo path,
 * fiscal identity and completeness flag through unchanged. The monogram is taken from the French
 * name and falls back to the Arabic one.
 */
using SelvoMex.Domain.Contracts.Settings;

namespace SelvoMex.Printing.Header;

public sealed record PrintHeaderBlock(
    string Name,
    string PractitionerLine,
    string Address,
    string Contact);

public sealed record PrintHeaderModel(
    PrintHeaderBlock French,
    PrintHeaderBlock Arabic,
    string Monogram,
    string LogoPath,
    CabinetFiscalIdentityDto Fiscal,
    bool IsComplete);

public static class PrintHeaderComposer
{
    public const string ValueSeparator = " · ";

    private const int MonogramLength = 2;

    public static PrintHeaderModel Compose(CabinetIdentityDto identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        var contact = JoinValues(identity.Phone, identity.Phone2, identity.Email);

        return new PrintHeaderModel(
            French: new PrintHeaderBlock(
                identity.NameFr,
                identity.PractitionerLineFr,
                identity.AddressFr,
                contact),
            Arabic: new PrintHeaderBlock(
                identity.NameAr,
                identity.PractitionerLineAr,
                identity.AddressAr,
                contact),
            Monogram: ComposeMonogram(identity.NameFr, identity.NameAr),
            LogoPath: identity.LogoPath,
            Fiscal: identity.Fiscal,
            IsComplete: identity.IsComplete);
    }

    public static string ComposeMonogram(string nameFr, string nameAr)
    {
        var source = FirstNonEmpty(nameFr, nameAr);
        if (source is null)
        {
            return string.Empty;
        }

        var monogram = new System.Text.StringBuilder(MonogramLength);
        var atWordStart = false;

        // Takes the uppercased first letter of each run of letters, where any non-letter ends a
        // run, and stops at two. For example, "Cabinet Dr. Amal" gives C, then D, then stops, so
        // the result is "CD". A one-word name gives one letter, and a source with no letters gives
        // an empty string.
        foreach (var character in source)
        {
            if (!char.IsLetter(character))
            {
                atWordStart = false;
                continue;
            }

            if (!atWordStart)
            {
                monogram.Append(char.ToUpperInvariant(character));
                atWordStart = true;

                if (monogram.Length == MonogramLength)
                {
                    break;
                }
            }
        }

        return monogram.ToString();
    }

    public static string? JoinValues(params string?[] values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Null and whitespace entries are dropped before joining, so ("P1", " ", "E") gives "P1 ·
        // E". An input with nothing present gives null rather than an empty string.
        var present = Array.FindAll(values, value => !string.IsNullOrWhiteSpace(value));
        return present.Length == 0 ? null : string.Join(ValueSeparator, present);
    }

    private static string? FirstNonEmpty(string? first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first;
        }

        // Whitespace-only names count as missing, so two blank names make the monogram empty.
        return string.IsNullOrWhiteSpace(second) ? null : second;
    }
}
