using System.Globalization;
using System.Text;
using System.Windows;

namespace SelvoMex.App.ViewModels.Common;

/// <summary>
/// Decides the <see cref="FlowDirection"/> for a block of text based on its first
/// strongly-directional character. Mixed Latin/Arabic is handled via the Unicode
/// letter categories so a name that starts with Latin letters stays LTR, while a pure-Arabic
/// dashboard label flips to RTL.
///
/// Arabic / Hebrew letters and presentation forms are treated as RTL; everything else
/// (Latin, Latin-1 supplement, currency, etc.) stays LTR.
/// </summary>
internal static class BidiText
{
    internal static FlowDirection ResolveFlowDirection(string? value)
    {
        if (string.IsNullOrEmpty(value)) return FlowDirection.LeftToRight;

        // Runes keep surrogate pairs together, so a supplementary-plane letter is categorised as
        // one code point rather than as two surrogates.
        foreach (var rune in value.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);

            // OtherLetter covers Arabic and Hebrew but also scripts such as CJK, so the range
            // check decides; only the first letter found counts.
            if (category == UnicodeCategory.OtherLetter)
            {
                return IsRightToLeftLetter(rune.Value) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            }

            // Cased and modifier letters pick LTR; anything else doesn't pick a direction.
            if (category is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter)
            {
                return FlowDirection.LeftToRight;
            }
        }

        // Text with no letter at all, e.g. "123 €" or Arabic-Indic digits, falls back to LTR.
        return FlowDirection.LeftToRight;
    }

    // Hebrew, Arabic and related blocks (U+0590..U+08FF) plus the Hebrew and Arabic
    // presentation forms.
    private static bool IsRightToLeftLetter(int codePoint) =>
        (codePoint >= 0x0590 && codePoint <= 0x08FF) ||
        (codePoint >= 0xFB1D && codePoint <= 0xFDFF) ||
        (codePoint >= 0xFE70 && codePoint <= 0xFEFF);
}
