// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: page sizes (A4, A5, landscape) and the two named colours they use.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Format de page, en points.</summary>
public sealed class PageSize(float width, float height)
{
    public float Width { get; } = width;
    public float Height { get; } = height;

    /// <summary>Le même format à l'italienne.</summary>
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>Formats ISO utilisés.</summary>
public static class PageSizes
{
    private const float PointsPerMm = 72f / 25.4f;
    public static PageSize A4 { get; } = new(210 * PointsPerMm, 297 * PointsPerMm);
    public static PageSize A5 { get; } = new(148 * PointsPerMm, 210 * PointsPerMm);
}

/// <summary>Couleurs nommées utilisées.</summary>
public static class Colors
{
    public static readonly Color White = new(255, 255, 255);
    public static readonly Color Black = new(0, 0, 0);
}
