using SelvoMex.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>The design-system token module for the clinical documents: text sizes, margins,
/// barcode and logo dimensions, date/time formats, inks, and the bidi helpers that keep
/// mixed Arabic/Latin text in its own reading direction.</summary>
public static class DocumentTheme
{
    /// <summary>The standard body text size on every clinical document.</summary>
    public const float BodySize = 9f;

    /// <summary>The emphasised name size (the patient name on the patient line).</summary>
    public const float HeaderNameSize = 10f;

    /// <summary>The caption size (page number, fiscal advisory line).</summary>
    public const float CaptionSize = 8f;

    /// <summary>The document title size.</summary>
    public const float TitleSize = 14f;

    public const float EmphasisSize = 10f;

    public const float TicketNumberSize = 16f;

    /// <summary>The duplicate watermark size.</summary>
    public const float WatermarkSize = 34f;

    /// <summary>
    /// Shared by the French and Arabic lines of the trial watermark, which is drawn rotated.
    /// </summary>
    public const float TrialWatermarkSize = 15f;

    /// <summary>The small page margin.</summary>
    public const float SmallMarginMm = 10f;

    /// <summary>The large page margin.</summary>
    public const float LargeMarginMm = 15f;

    /// <summary>The barcode strip height.</summary>
    public const float BarcodeHeightMm = 12f;

    /// <summary>The barcode strip width.</summary>
    public const float BarcodeWidthMm = 40f;

    public const float LogoSizeMm = 18f;

    /// <summary>The hairline rule thickness under the header block.</summary>
    public const float HeaderRuleThickness = 0.5f;

    /// <summary>The date format for printed documents ("dd/MM/yyyy"); the quoted slashes
    /// render a literal slash rather than the culture's date separator.</summary>
    public const string DateFormat = "dd'/'MM'/'yyyy";

    /// <summary>The 24-hour time format for printed documents ("HH:mm").</summary>
    public const string TimeFormat = "HH':'mm";

    /// <summary>
    /// Each isolate opener must be closed by PopDirectionalIsolate; an unmatched opener would carry
    /// its direction into the text that follows.
    /// </summary>
    private const string LeftToRightIsolate = "\u2066"; // U+2066 LEFT-TO-RIGHT ISOLATE
    private const string RightToLeftIsolate = "\u2067"; // U+2067 RIGHT-TO-LEFT ISOLATE

    /// <summary>The Unicode Pop Directional Isolate (PDI) — closes the matching LTR/RTL isolate
    /// above and restores the surrounding bidi context.</summary>
    private const string PopDirectionalIsolate = "\u2069"; // U+2069 POP DIRECTIONAL ISOLATE

    /// <summary>
    /// Arabic is the only right-to-left language; every other value maps to left-to-right.
    /// </summary>
    public static ContentDirection DirectionFor(Language language)
        => language == Language.Ar ? ContentDirection.RightToLeft : ContentDirection.LeftToRight;

    /// <summary>
    /// Arabic documents format numbers with ar-DZ; every other language uses fr-FR, never the
    /// current culture.
    /// </summary>
    public static System.Globalization.CultureInfo CultureFor(Language language)
        => System.Globalization.CultureInfo.GetCultureInfo(language == Language.Ar ? "ar-DZ" : "fr-FR");

    /// <summary>The standard body text style for <paramref name="language"/>: the script's
    /// font family, the body size, black ink and the matching reading direction.</summary>
    public static TextStyle Body(Language language)
    {
        // Direction is set on the style as well as on the page, so the style keeps its direction
        // wherever it is applied.
        TextStyle style = TextStyle.Default
            .FontFamily(PrintingFonts.FamilyFor(language))
            .FontSize(BodySize)
            .FontColor(Colors.Black);
        return language == Language.Ar
            ? style.DirectionFromRightToLeft()
            : style.DirectionFromLeftToRight();
    }

    /// <summary>Wraps a free-text value in a right-to-left or left-to-right isolate, chosen by
    /// <see cref="IsRightToLeft"/>, closed by a Pop Directional Isolate, so the value keeps its
    /// own reading direction inside the surrounding text. Returns an empty string for a null or
    /// empty value.</summary>
    public static string FreeText(string value, Language documentLanguage)
        => string.IsNullOrEmpty(value)
            ? string.Empty
            : (IsRightToLeft(value, documentLanguage) ? RightToLeftIsolate : LeftToRightIsolate) +
              value +
              PopDirectionalIsolate;

    /// <summary>Whether the text's first strong character is right-to-left: a character in the
    /// U+0590–U+08FF, U+FB1D–U+FDFF or U+FE70–U+FEFF ranges decides RTL, any other letter decides
    /// LTR; text without letters falls back to <paramref name="documentLanguage"/>.</summary>
    public static bool IsRightToLeft(string value, Language documentLanguage)
    {
        // Empty input has no strong character, so the document language decides.
        if (string.IsNullOrEmpty(value))
        {
            return documentLanguage == Language.Ar;
        }

        foreach (char ch in value)
        {
            // The RTL range test must come before char.IsLetter: Arabic and Hebrew letters are
            // letters too and would otherwise be read as LTR.
            if (IsStrongRightToLeft(ch))
            {
                return true;
            }

            if (char.IsLetter(ch))
            {
                // Any other letter ends the scan with LTR; digits and signs keep looking.
                return false;
            }
        }

        // Reached only by text of digits, punctuation or spaces, for example "12/05".
        return documentLanguage == Language.Ar;

        // Tests single UTF-16 units against the blocks from Hebrew through Arabic Extended and the
        // Arabic presentation forms. Surrogate halves are not letters, so the scan passes over
        // them.
        static bool IsStrongRightToLeft(char ch)
            => (ch >= 0x0590 && ch <= 0x08FF) || (ch >= 0xFB1D && ch <= 0xFDFF) || (ch >= 0xFE70 && ch <= 0xFEFF);
    }

    /// <summary>Wraps a left-to-right token (name, phone number, date) in a LEFT-TO-RIGHT
    /// ISOLATE (U+2066) ... POP DIRECTIONAL ISOLATE (U+2069) so a surrounding Arabic paragraph
    /// does not reorder it.</summary>
    public static string Ltr(string value) => string.IsNullOrEmpty(value)
        ? string.Empty
        : LeftToRightIsolate + value + PopDirectionalIsolate;

    /// <summary>The header-block style: the block language's font family and reading
    /// direction.</summary>
    public static TextStyle HeaderBlock(Language blockLanguage)
    {
        // No size or ink is set here, unlike Body, so those come from the caller or the page
        // default.
        TextStyle style = TextStyle.Default.FontFamily(PrintingFonts.FamilyFor(blockLanguage));
        return blockLanguage == Language.Ar
            ? style.DirectionFromRightToLeft()
            : style.DirectionFromLeftToRight();
    }

    /// <summary>The dark navy ink.</summary>
    public static Color Navy { get; } = Color.FromHex("#1E293B");

    /// <summary>The muted secondary ink (labels, captions).</summary>
    public static Color TextSecondary { get; } = Color.FromHex("#475569");

    /// <summary>The light shaded fill.</summary>
    public static Color SurfaceAlt { get; } = Color.FromHex("#F1F5F9");

    /// <summary>The hairline border / rule tone.</summary>
    public static Color Border { get; } = Color.FromHex("#E2E8F0");

    /// <summary>The faint duplicate watermark ink.</summary>
    public static Color Watermark { get; } = Color.FromHex("#DDE3EA");

    /// <summary>The trial watermark ink.</summary>
    public static Color TrialWatermark { get; } = Color.FromHex("#F6C9C9");

    /// <summary>The danger ink.</summary>
    public static Color Danger { get; } = Color.FromHex("#DC2626");

    /// <summary>A Latin-only ("Inter") text style pinned to left-to-right.</summary>
    public static TextStyle LatinParagraph { get; } = TextStyle.Default
        .FontFamily("Inter")
        .DirectionFromLeftToRight();
}
