/*
 * Extracts the text drawn on each page of a PDF so tests can assert on it. For every font on a
 * page, PageText builds a code-to-text map from the font's ToUnicode CMap. It then walks the
 * flattened content stream: Tf selects the current map, and the string operands of Tj and TJ are
 * decoded two bytes at a time through that map. An ET adds a newline. Codes with no mapping come
 * out as '?'.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace SelvoMex.Tests.Printing;

/// <summary>Lit le texte de chaque page d'un PDF produit par PDFsharp : les chaînes des
/// opérateurs Tj/TJ, décodées par la table ToUnicode de leur police, dans l'ordre où elles sont
/// dessinées (l'arabe en ordre visuel, ses formes contextuelles ramenées aux lettres).</summary>
internal static class PdfText
{
    public static List<string> Pages(byte[] pdf)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfPage>().Select(PageText).ToList();
    }

    private static string PageText(PdfPage page)
    {
        var fonts = page.Resources.Elements.GetDictionary("/Font")!;
        // Keyed by the same resource names that Tf operands refer to, so switching fonts is a
        // single lookup.
        var maps = fonts.Elements.Keys.ToDictionary(name => name, name => ToUnicode(fonts.Elements.GetDictionary(name)!));
        var text = new StringBuilder();
        // Empty until the first Tf, so any string drawn before a font is selected decodes to '?'.
        Dictionary<int, string> map = [];
        // Nested sequences are flattened, so operators at any depth are visited in drawing order.
        foreach (var op in Flatten(ContentReader.ReadContent(page)).OfType<COperator>())
        {
            if (op.OpCode.Name == "Tf") map = maps[((CName)op.Operands[0]).Name];
            if (op.OpCode.Name is "Tj" or "TJ") Decode(op.Operands[0], map, text);
            // A newline after each text object keeps strings from separate text blocks apart.
            if (op.OpCode.Name == "ET") text.Append('\n');
        }

        return text.ToString();
    }

    private static IEnumerable<CObject> Flatten(CSequence sequence) =>
        sequence.SelectMany(o => o is CSequence inner ? Flatten(inner) : [o]);

    private static void Decode(CObject operand, Dictionary<int, string> map, StringBuilder text)
    {
        // TJ arrays mix strings with numeric spacing adjustments; the recursion decodes the
        // strings, and the numbers stop at the CString check.
        if (operand is CArray array) foreach (var item in array) Decode(item, map, text);
        if (operand is not CString s) return;
        // Codes are read as big-endian two-byte values; an odd trailing byte is skipped.
        for (var i = 0; i + 1 < s.Value.Length; i += 2)
        {
            var ch = map.GetValueOrDefault(s.Value[i] << 8 | s.Value[i + 1], "?");
            // Arabic presentation forms (U+FB50 to U+FEFF) are folded by NFKC normalisation back
            // to their base letters, so a contextual glyph compares equal to the plain letter.
            text.Append(ch[0] is >= '\uFB50' and <= '\uFEFF' ? ch.Normalize(NormalizationForm.FormKC) : ch);
        }
    }

    private static Dictionary<int, string> ToUnicode(PdfDictionary font)
    {
        var cmap = Encoding.ASCII.GetString(font.Elements.GetDictionary("/ToUnicode")!.Stream.UnfilteredValue);
        var map = new Dictionary<int, string>();
        // Each <from> <to> <first> triple maps a range of codes: <0003> <0005> <0041> maps 3, 4
        // and 5 to "A", "B" and "C".
        foreach (Match m in Regex.Matches(cmap, @"<(\w+)>\s*<(\w+)>\s*<(\w+)>"))
        {
            int from = Convert.ToInt32(m.Groups[1].Value, 16), to = Convert.ToInt32(m.Groups[2].Value, 16);
            var first = Convert.ToInt32(m.Groups[3].Value, 16);
            for (var code = from; code <= to; code++) map[code] = char.ConvertFromUtf32(first + code - from);
        }

        return map;
    }
}
