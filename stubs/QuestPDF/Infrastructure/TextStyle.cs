// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: an immutable text style whose unset fields inherit from the parent.
namespace QuestPDF.Infrastructure;

/// <summary>Style de texte ; chaque champ non renseigné hérite du style parent.</summary>
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal Color? Ink { get; init; }
    internal int? Weight { get; init; }
    internal float? LineHeightFactor { get; init; }
    internal bool? RightToLeft { get; init; }

    /// <summary>Style vide : tout est hérité.</summary>
    public static TextStyle Default { get; } = new();

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(Color color) => this with { Ink = color };
    public TextStyle SemiBold() => this with { Weight = 600 };
    public TextStyle Bold() => this with { Weight = 700 };
    public TextStyle DirectionFromLeftToRight() => this with { RightToLeft = false };
    public TextStyle DirectionFromRightToLeft() => this with { RightToLeft = true };
    internal TextStyle LineHeight(float? factor) => this with { LineHeightFactor = factor };

    /// <summary>Ce style posé sur <paramref name="parent"/> : les champs renseignés l'emportent.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Family = Family ?? parent.Family,
        Size = Size ?? parent.Size,
        Ink = Ink ?? parent.Ink,
        Weight = Weight ?? parent.Weight,
        LineHeightFactor = LineHeightFactor ?? parent.LineHeightFactor,
        RightToLeft = RightToLeft ?? parent.RightToLeft,
    };
}
