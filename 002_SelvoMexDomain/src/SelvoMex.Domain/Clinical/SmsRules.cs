using System.Text.RegularExpressions;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Clinical;

/// <summary>
/// Pure rules of the messaging subsystem (objective 6.21). No I/O, no persistence and no
/// clock, so the same counts and previews come out whichever workstation computes them
/// (R-SMS-157) and the whole module is unit-testable.
/// </summary>
public static partial class SmsRules
{
    /// <summary>Maximum segments per message; a longer body is refused, never sent (R-SMS-150).</summary>
    public const int MaxSegments = 3;

    /// <summary>GSM-7: 160 characters in a single segment (R-SMS-141).</summary>
    public const int Gsm7SingleLength = 160;

    /// <summary>GSM-7: 153 characters per segment once concatenated (R-SMS-141).</summary>
    public const int Gsm7ConcatenatedLength = 153;

    /// <summary>UCS-2: 70 characters in a single segment (R-SMS-142).</summary>
    public const int Ucs2SingleLength = 70;

    /// <summary>UCS-2: 67 characters per segment once concatenated (R-SMS-142).</summary>
    public const int Ucs2ConcatenatedLength = 67;

    /// <summary>Dinar abbreviation appended to a balance inside a French message (arch §6.21).</summary>
    public const string DinarSuffixFr = "DA";

    /// <summary>Dinar abbreviation appended to a balance inside an Arabic message (arch §6.21).</summary>
    public const string DinarSuffixAr = "دج";

    /// <summary>Invariant date format every variable resolves to (arch §6.21).</summary>
    public const string DateFormat = "dd/MM/yyyy";

    /// <summary>Invariant time format every variable resolves to (arch §6.21).</summary>
    public const string TimeFormat = "HH:mm";

    // The GSM 03.38 basic character table, including its two line-break code points so
    // lengths match what a handset counts (cf. the GSM 7-bit default alphabet).
    private const string Gsm7BasicSet =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1BÆæßÉ !\"#¤%&'()*+,-./" +
        "0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§" +
        "¿abcdefghijklmnopqrstuvwxyzäöñüà";

    // Characters that occupy two positions of a GSM-7 segment (cf. the same GSM 03.38
    // basic character extension table).
    private const string Gsm7ExtensionSet = "^{}\\[~]|€";

    /// <summary>
    /// Sets give constant-time lookup for each character of the body.
    /// </summary>
    private static readonly HashSet<char> Gsm7Basic = new(Gsm7BasicSet);
    private static readonly HashSet<char> Gsm7Extension = new(Gsm7ExtensionSet);

    /// <summary>
    /// The variables resolvable into a stored template (06.21.2, R-SMS-112).
    /// The single source for the editor assistance and the rendering, so the two
    /// can never drift apart.
    /// </summary>
    public static IReadOnlySet<string> AllowedVariables { get; } = new HashSet<string>(
        ["PatientName", "Date", "Time", "Balance", "ClinicName", "ClinicPhone"],
        StringComparer.Ordinal);

    /// <summary>Matches a candidate variable occurrence of the syntax <c>{Name}</c>.</summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex VariablePattern();

    /// <summary>Strips the visual separators a logged number may carry (R-SMS-180).</summary>
    [GeneratedRegex(@"[^\d+]", RegexOptions.CultureInvariant)]
    private static partial Regex PhoneNoisePattern();

    /// <summary>Standard Algerian mobile national format (06.19.2, R-SMS-131).</summary>
    [GeneratedRegex(@"^0[567]\d{8}$", RegexOptions.CultureInvariant)]
    private static partial Regex AlgerianMobilePattern();

    /// <summary>
    /// Normalises a phone number to <c>0[5-7]&#8239;########</c> (06.19.2), reducing its
    /// common international presentations and requiring the whole number to be a valid
    /// Algerian mobile.
    /// </summary>
    /// <param name="raw">Number exactly as the user or an import presented it.</param>
    /// <returns>
    /// The standard form, or <c>null</c> when the input cannot be reduced to one (R-SMS-183).
    /// The caller keeps its own stored text intact — normalisation never rewrites the source
    /// of truth (R-SMS-180).
    /// </returns>
    public static string? NormalizePhone(string? raw)
    {
        // Whitespace-only input counts as absent, the same as null.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Everything except digits and '+' is dropped, so spaces, dots and dashes vanish but a '+'
        // anywhere survives.
        var digits = PhoneNoisePattern().Replace(raw, string.Empty);

        if (digits.StartsWith("+213", StringComparison.Ordinal))
        {
            // "+213551234567" becomes "0551234567".
            digits = "0" + digits[4..];
        }
        else if (digits.StartsWith("00213", StringComparison.Ordinal))
        {
            // The "00" international dialling prefix form, reduced the same way as "+213".
            digits = "0" + digits[5..];
        }
        else if (digits.StartsWith("213", StringComparison.Ordinal) && digits.Length == 12)
        {
            // The bare dialling form; gated on length so a coincidental leading "213" on a
            // malformed number is not misread as a country code.
            digits = "0" + digits[3..];
        }

        // Every branch ends in this full-format check, so a stray '+' or a wrong digit count
        // yields null rather than a partial number.
        return AlgerianMobilePattern().IsMatch(digits) ? digits : null;
    }

    /// <summary>
    /// Whether every character of the body belongs to the GSM-7 alphabet.
    /// </summary>
    /// <param name="body">Message body; an empty body is conventionally GSM-7.</param>
    /// <returns><c>true</c> for a GSM-7 body, <c>false</c> as soon as one character is outside it.</returns>
    public static bool IsGsm7(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return true;
        }

        foreach (var character in body)
        {
            // Extension characters still count as GSM-7 here; they only cost double when measured.
            if (!Gsm7Basic.Contains(character) && !Gsm7Extension.Contains(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Computes the number of segments a body is charged for (06.21.2, R-SMS-140 to R-SMS-144).
    /// </summary>
    /// <param name="body">The rendered message text; <c>null</c> or empty is one segment.</param>
    /// <returns>At least 1 — an empty body still occupies a segment once dispatched.</returns>
    public static int CountSegments(string? body)
    {
        var (length, single, concatenated) = Measure(body);

        // Exactly 160 GSM-7 positions still fit one segment. At 161 the count jumps to two parts
        // of 153, because each concatenated part holds fewer characters.
        if (length <= single)
        {
            return 1;
        }

        // Ceiling division by the per-part capacity. For GSM-7, 161 gives (161 + 152) / 153 = 2,
        // 459 gives 3, and 460 gives 4, which ExceedsSegmentLimit refuses.
        return (length + concatenated - 1) / concatenated;
    }

    /// <summary>
    /// Characters still free before the counter changes value: while the body fits one
    /// segment that is the room left in it, once multi-part it is the room left in the
    /// last part — exactly how a handset counts (R-SMS-141).
    /// </summary>
    /// <returns>Zero only at a segment boundary; never negative.</returns>
    public static int RemainingInLastSegment(string? body)
    {
        var (length, single, concatenated) = Measure(body);

        if (length <= single)
        {
            // At 160 this is zero. One more character switches to multi-part counting, so 161
            // leaves 306 - 161 = 145.
            return single - length;
        }

        // Taking (length - 1) makes a full last part give zero instead of a whole free part. For
        // GSM-7 at 154 this gives 153 - 0 - 1 = 152 (306 - 154); at 306 it gives 153 - 152 - 1 =
        // 0.
        return concatenated - ((length - 1) % concatenated) - 1;
    }

    /// <summary>
    /// Whether a body would need more than <see cref="MaxSegments"/> segments,
    /// the client-side blocker of R-SMS-150 (06.21.2).
    /// </summary>
    /// <param name="body">The rendered message text.</param>
    /// <returns><c>true</c> when the body must be shortened before it can be sent at all.</returns>
    public static bool ExceedsSegmentLimit(string? body) => CountSegments(body) > MaxSegments;

    /// <summary>
    /// Finds every variable in a template that the catalogue does not declare, without
    /// reporting a name more than once (06.21.2, R-SMS-112).
    /// </summary>
    /// <param name="body">The template body being saved.</param>
    /// <returns>
    /// The unknown names in the order they first appear; empty when every variable
    /// belongs to <see cref="AllowedVariables"/>.
    /// </returns>
    public static IReadOnlyList<string> FindUnknownVariables(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return Array.Empty<string>();
        }

        var unknown = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match occurrence in VariablePattern().Matches(body))
        {
            var name = occurrence.Groups[1].Value;
            // Because of the short-circuit, only unknown names enter seen. The match is ordinal,
            // so "patientName" is reported as unknown.
            if (!AllowedVariables.Contains(name) && seen.Add(name))
            {
                unknown.Add(name);
            }
        }

        return unknown;
    }

    /// <summary>
    /// Renders a template by substituting every declared variable with its supplied
    /// value; an unknown variable is left exactly as it sits (06.21.2, R-SMS-112).
    /// </summary>
    /// <remarks>
    /// A declared variable the supplied values do not carry is substituted with an empty
    /// string rather than left visible: a message reaching a patient must not contain
    /// braces (R-SMS-154). The template itself is never modified.
    /// </remarks>
    /// <param name="body">The template body, or <c>null</c>/empty for an empty result.</param>
    /// <param name="values">Values keyed by variable name; matched case-sensitively.</param>
    public static string Resolve(string? body, IReadOnlyDictionary<string, string?> values)
    {
        // Checked before the empty-body shortcut, so a null values argument throws even for an
        // empty template.
        ArgumentNullException.ThrowIfNull(values);

        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }

        // The pattern requires a leading letter and no spaces, so text like "{1}" or "{ Date }" is
        // never matched and stays as written.
        return VariablePattern().Replace(body, occurrence =>
        {
            var name = occurrence.Groups[1].Value;

            if (!AllowedVariables.Contains(name))
            {
                return occurrence.Value;
            }

            // A missing key and a null value both render as an empty string.
            return values.TryGetValue(name, out var value) ? value ?? string.Empty : string.Empty;
        });
    }

    /// <summary>
    /// Formats an amount for the balance variable, with its currency abbreviation
    /// appended (06.21.2, R-SMS-113).
    /// </summary>
    /// <param name="amountCts">Amount in centimes — money is never a double (D-Money-1).</param>
    /// <param name="language">Drives the suffix; the French one is <see cref="DinarSuffixFr"/>.</param>
    public static string FormatBalance(long amountCts, Language language)
    {
        // Only Arabic gets the Arabic suffix; every other language value falls back to the French
        // one.
        var suffix = language == Language.Ar ? DinarSuffixAr : DinarSuffixFr;
        return MoneyFormat.FromCentimes(amountCts) + " " + suffix;
    }

    /// <summary>
    /// Formats a date in its invariant advice form (R-SMS-113).
    /// </summary>
    /// <param name="value">The date the advice refers to.</param>
    public static string FormatDate(DateOnly value) =>
        value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats a time in its invariant advice form (R-SMS-113).
    /// </summary>
    /// <param name="value">The time the advice refers to.</param>
    public static string FormatTime(TimeOnly value) =>
        value.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Measures a body: its cost in segment positions (06.21.2, R-SMS-140 to R-SMS-144) and
    /// the per-segment capacities of the chosen alphabet. Extension characters occupy two
    /// positions under GSM-7.
    /// </summary>
    private static (int Length, int Single, int Concatenated) Measure(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            // An empty body is measured as zero GSM-7 positions, which yields one segment with 160
            // remaining.
            return (0, Gsm7SingleLength, Gsm7ConcatenatedLength);
        }

        if (!IsGsm7(body))
        {
            // A single non-GSM character moves the whole body to UCS-2 capacities. Here length is
            // UTF-16 code units, so a surrogate pair counts two and extension characters count
            // only one.
            return (body.Length, Ucs2SingleLength, Ucs2ConcatenatedLength);
        }

        var length = 0;
        foreach (var character in body)
        {
            // Extension characters are doubled here and nowhere else, so "€5" measures 3.
            length += Gsm7Extension.Contains(character) ? 2 : 1;
        }

        return (length, Gsm7SingleLength, Gsm7ConcatenatedLength);
    }
}
