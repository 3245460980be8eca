// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: a text block's spans, page numbers and their styles.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Paragraphe composé de segments.</summary>
public sealed class TextDescriptor
{
    internal readonly TextNode Node = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Node.Default = style(TextStyle.Default);

    public TextSpanDescriptor Span(string? text) => Add(new TextNode.Span(text ?? string.Empty));

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextNode.Span(string.Empty, 1));

    public TextSpanDescriptor TotalPages() => Add(new TextNode.Span(string.Empty, 2));

    internal TextSpanDescriptor Add(TextNode.Span span)
    {
        Node.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Style d'un segment de texte.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextNode.Span _span;

    internal TextSpanDescriptor(TextNode.Span span) => _span = span;

    private TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontFamily(string family) => With(s => s.FontFamily(family));
    public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(Color color) => With(s => s.FontColor(color));
    public TextSpanDescriptor SemiBold() => With(s => s.SemiBold());
    public TextSpanDescriptor Bold() => With(s => s.Bold());
    public TextSpanDescriptor LineHeight(float? factor) => With(s => s.LineHeight(factor));
}
