// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: units, reading direction, colours and the container interfaces.
namespace QuestPDF.Infrastructure;

/// <summary>Unité d'une longueur passée aux méthodes fluides.</summary>
public enum Unit
{
    Point,
    Millimetre,
}

/// <summary>Sens de lecture d'un contenu.</summary>
public enum ContentDirection
{
    LeftToRight,
    RightToLeft,
}

/// <summary>Couleur RVB (alpha facultatif).</summary>
public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Lit « #RRGGBB » ou « #AARRGGBB ».</summary>
    public static Color FromHex(string hex)
    {
        // Only six or eight hex digits are read here; QuestPDF also reads three and four.
        var digits = hex.TrimStart('#');
        var value = Convert.ToUInt32(digits, 16);
        var alpha = digits.Length == 8 ? (byte)(value >> 24) : (byte)255;
        return new Color((byte)(value >> 16), (byte)(value >> 8), (byte)value, alpha);
    }
}

/// <summary>Emplacement qui reçoit un élément.</summary>
public interface IContainer;

/// <summary>Emplacement d'une cellule de tableau.</summary>
public interface ITableCellContainer : IContainer;

/// <summary>Document en cours de composition : reçoit ses pages.</summary>
public interface IDocumentContainer
{
    void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
}
