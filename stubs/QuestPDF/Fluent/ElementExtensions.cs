// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: the fluent methods on a container. Each wrapper puts a node in the
// container and returns that node as the next container.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Méthodes fluides des conteneurs.</summary>
public static class ElementExtensions
{
    private static T Put<T>(IContainer container, T node) where T : Node
    {
        ((Container)container).Child = node;
        return node;
    }

    /// <summary>
    /// Only millimetres are converted, and any other unit is used as points, unlike QuestPDF, which
    /// converts each of its units, such as centimetres and inches.
    /// </summary>
    private static float Pt(float value, Unit unit) => RenderContext.Pt(value, unit);

    public static IContainer Element(this IContainer container, Action<IContainer> handler)
    {
        handler(container);
        return container;
    }

    public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new PaddingNode(Pt(value, unit), Pt(value, unit), Pt(value, unit), Pt(value, unit)));

    public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new PaddingNode(0, Pt(value, unit), 0, 0));

    public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new PaddingNode(Pt(value, unit), 0, 0, 0));

    public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new PaddingNode(0, Pt(value, unit), 0, Pt(value, unit)));

    public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new PaddingNode(Pt(value, unit), 0, Pt(value, unit), 0));

    public static IContainer AlignLeft(this IContainer c) => Put(c, new AlignNode(-1, null));
    public static IContainer AlignCenter(this IContainer c) => Put(c, new AlignNode(0, null));
    public static IContainer AlignRight(this IContainer c) => Put(c, new AlignNode(1, null));
    public static IContainer AlignMiddle(this IContainer c) => Put(c, new AlignNode(null, 0));

    public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new SizeNode(Pt(value, unit), null));

    public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new SizeNode(null, Pt(value, unit)));

    public static IContainer Background(this IContainer c, Color color) => Put(c, new BackgroundNode(color));

    public static IContainer Border(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new BorderNode(Pt(value, unit), Pt(value, unit), Pt(value, unit), Pt(value, unit)));

    public static IContainer BorderBottom(this IContainer c, float value, Unit unit = Unit.Point) =>
        Put(c, new BorderNode(0, 0, 0, Pt(value, unit)));

    /// <summary>Couleur de la bordure que ce conteneur porte.</summary>
    public static IContainer BorderColor(this IContainer c, Color color)
    {
        var border = c as BorderNode ?? Put(c, new BorderNode(0, 0, 0, 0));
        border.Color = color;
        return border;
    }

    public static IContainer DefaultTextStyle(this IContainer c, TextStyle style) =>
        Put(c, new StyleNode(inherited => style.Over(inherited)));

    public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) =>
        Put(c, new StyleNode(style));

    public static IContainer ContentFromLeftToRight(this IContainer c) => Put(c, new DirectionNode(false));

    public static IContainer Rotate(this IContainer c, float degrees) => Put(c, new RotateNode(degrees));

    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, int columns)
    {
        ((Container)c).ColumnSpan = columns;
        return c;
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) =>
        handler(new ColumnDescriptor().Also(d => Put(c, d.Node)));

    public static void Row(this IContainer c, Action<RowDescriptor> handler) =>
        handler(new RowDescriptor().Also(d => Put(c, d.Node)));

    public static void Table(this IContainer c, Action<TableDescriptor> handler) =>
        handler(new TableDescriptor().Also(d => Put(c, d.Node)));

    public static void Layers(this IContainer c, Action<LayersDescriptor> handler) =>
        handler(new LayersDescriptor().Also(d => Put(c, d.Node)));

    public static void Text(this IContainer c, Action<TextDescriptor> handler) =>
        handler(new TextDescriptor().Also(d => Put(c, d.Node)));

    public static TextSpanDescriptor Text(this IContainer c, string? text) =>
        new TextDescriptor().Also(d => Put(c, d.Node)).Span(text);

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Put(c, new ImageNode(data));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness, Unit unit = Unit.Point) =>
        new(Put(c, new LineNode(Pt(thickness, unit))));

    private static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
