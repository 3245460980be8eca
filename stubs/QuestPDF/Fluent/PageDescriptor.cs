// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: a page's size, margin, colour, direction, default text style and its
// header, content and footer slots.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Description d'une page (et de celles qui la prolongent).</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginPt;
    internal Color Background = Colors.White;
    internal bool RightToLeft;
    internal TextStyle TextStyle = TextStyle.Default;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value, Unit unit = Unit.Point) => MarginPt = RenderContext.Pt(value, unit);
    public void PageColor(Color color) => Background = color;
    public void ContentFromRightToLeft() => RightToLeft = true;
    public void DefaultTextStyle(TextStyle style) => TextStyle = style;
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}
