// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: the little Arabic support a PDFsharp page needs to be legible —
// contextual letter forms (Arabic Presentation Forms-B, lam-alef ligatures) and a simplified
// bidi reordering of a line (Arabic runs reversed, numbers and Latin runs kept left-to-right).
namespace QuestPDF.Elements;

/// <summary>Formes contextuelles et ordre visuel du texte arabe.</summary>
internal static class ArabicText
{
    // Number of presentation forms of U+0621..U+063A and U+0641..U+064A, in the order of the
    // FE80.. block: 1 = no joining, 2 = joins on its right only, 4 = joins on both sides.
    private const string FormCounts = "12222424244444222244444444" + "4444444224";

    private static int Forms(char ch) => ch switch
    {
        >= '\u0621' and <= '\u063A' => FormCounts[ch - '\u0621'] - '0',
        >= '\u0641' and <= '\u064A' => FormCounts[26 + ch - '\u0641'] - '0',
        '\u0640' => 4,
        _ => 0,
    };

    private static int Isolated(char ch)
    {
        var index = ch <= '\u063A' ? ch - '\u0621' : 26 + ch - '\u0641';
        return 0xFE80 + FormCounts[..index].Sum(c => c - '0');
    }

    private static bool IsMark(char ch) => ch is >= '\u064B' and <= '\u0652';

    public static bool IsRtl(char ch) => ch is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    /// <summary>Remplace chaque lettre par sa forme isolée, initiale, médiane ou finale.</summary>
    public static string Shape(string text)
    {
        if (!text.Any(IsRtl)) return text;
        var result = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            var forms = Forms(ch);
            if (forms == 0 || ch == '\u0640')
            {
                result.Append(ch);
                continue;
            }

            var previous = Neighbour(text, i, -1);
            var joinsBefore = forms >= 2 && previous is { } p && Forms(p) == 4;
            var next = Neighbour(text, i, 1);
            if (ch == '\u0644' && next is '\u0622' or '\u0623' or '\u0625' or '\u0627')
            {
                var ligature = next switch { '\u0622' => 0xFEF5, '\u0623' => 0xFEF7, '\u0625' => 0xFEF9, _ => 0xFEFB };
                result.Append((char)(ligature + (joinsBefore ? 1 : 0)));
                while (text[++i] != next) result.Append(text[i]);
                continue;
            }

            var joinsAfter = forms == 4 && next is { } n && Forms(n) >= 2;
            var offset = joinsBefore && joinsAfter ? 3 : joinsAfter ? 2 : joinsBefore ? 1 : 0;
            result.Append((char)(Isolated(ch) + offset));
        }

        return result.ToString();
    }

    private static char? Neighbour(string text, int index, int step)
    {
        for (var i = index + step; i >= 0 && i < text.Length; i += step)
        {
            if (!IsMark(text[i])) return Forms(text[i]) > 0 ? text[i] : null;
        }

        return null;
    }

    private static char Mirror(char ch) => ch switch
    {
        '(' => ')', ')' => '(', '[' => ']', ']' => '[', '{' => '}', '}' => '{', '<' => '>', '>' => '<', '«' => '»', '»' => '«',
        _ => ch,
    };

    /// <summary>Ordre visuel (de gauche à droite) d'un segment logique : les suites arabes sont
    /// retournées, les suites latines et les nombres gardent leur sens ; dans un paragraphe de
    /// droite à gauche l'ordre des suites est lui aussi retourné.</summary>
    public static string Visual(string text, bool rightToLeft)
    {
        if (!rightToLeft && !text.Any(IsRtl)) return text;
        var strong = text.Select(ch => IsRtl(ch) ? 1 : char.IsLetterOrDigit(ch) ? -1 : 0).ToArray();
        for (var i = 0; i < strong.Length; i++)
        {
            if (strong[i] != 0) continue;
            var end = i;
            while (end < strong.Length && strong[end] == 0) end++;
            var before = i > 0 ? strong[i - 1] : (rightToLeft ? 1 : -1);
            var after = end < strong.Length ? strong[end] : (rightToLeft ? 1 : -1);
            var resolved = before == after ? before : (rightToLeft ? 1 : -1);
            for (var k = i; k < end; k++) strong[k] = resolved;
            i = end - 1;
        }

        var runs = new List<string>();
        for (var start = 0; start < text.Length;)
        {
            var end = start;
            while (end < text.Length && strong[end] == strong[start]) end++;
            var run = text[start..end];
            runs.Add(strong[start] == 1 ? new string(run.Reverse().Select(Mirror).ToArray()) : run);
            start = end;
        }

        if (rightToLeft) runs.Reverse();
        return string.Concat(runs);
    }
}
