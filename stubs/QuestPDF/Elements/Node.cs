// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: the layout tree. Every node measures itself for a width and draws in
// a box; a node that may run over several pages splits into fragments (Split).
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Morceau insécable du flux de page : sa hauteur et son dessin à (x, y).</summary>
internal sealed class Frag(float height, Action<RenderContext, float, float> draw)
{
    public float Height = height;
    public float SpaceBefore;
    public bool KeepWithNext;
    public Frag? Header;
    public List<Action<RenderContext, XRect>>? Overlays;
    public readonly Action<RenderContext, float, float> Draw = draw;

    public Frag Shift(float dx, float dy, float extraHeight) =>
        new(Height + extraHeight, (c, x, y) => Draw(c, x + dx, y + dy))
        {
            SpaceBefore = SpaceBefore,
            KeepWithNext = KeepWithNext,
            Header = Header?.Shift(dx, 0, 0),
            Overlays = Overlays,
        };
}

/// <summary>Nœud de l'arbre de mise en page.</summary>
internal abstract class Node
{
    public virtual void Prepare(TextStyle style, bool rtl) { }

    /// <summary>Taille naturelle pour la largeur disponible.</summary>
    public abstract (float W, float H) Measure(RenderContext c, float width);

    public abstract void Draw(RenderContext c, float x, float y, float w, float h);

    public virtual IEnumerable<Frag> Split(RenderContext c, float width)
    {
        var height = Measure(c, width).H;
        yield return new Frag(height, (rc, x, y) => Draw(rc, x, y, width, height));
    }
}

/// <summary>Emplacement à un enfant ; base des enveloppes (marges, alignement, ...).</summary>
internal class Container : Node, ITableCellContainer
{
    public Node? Child;
    public int ColumnSpan = 1;

    public override void Prepare(TextStyle style, bool rtl) => Child?.Prepare(style, rtl);

    public override (float W, float H) Measure(RenderContext c, float width) =>
        Child?.Measure(c, width) ?? (0, 0);

    public override void Draw(RenderContext c, float x, float y, float w, float h) =>
        Child?.Draw(c, x, y, w, h);

    /// <summary>Un emplacement nu (ou qui ne change que le style) laisse son enfant se découper ;
    /// une enveloppe qui dessine ou place son enfant reste d'un seul tenant.</summary>
    protected virtual bool PassesSplit => GetType() == typeof(Container);

    public override IEnumerable<Frag> Split(RenderContext c, float width) =>
        PassesSplit && Child is not null ? Child.Split(c, width) : base.Split(c, width);
}

/// <summary>Marges intérieures.</summary>
internal sealed class PaddingNode(float left, float top, float right, float bottom) : Container
{
    protected override bool PassesSplit => true;

    private float Inner(float width) => Math.Max(0, width - left - right);

    public override (float W, float H) Measure(RenderContext c, float width)
    {
        var size = base.Measure(c, Inner(width));
        return (size.W + left + right, size.H + top + bottom);
    }

    public override void Draw(RenderContext c, float x, float y, float w, float h) =>
        base.Draw(c, x + left, y + top, Inner(w), Math.Max(0, h - top - bottom));

    public override IEnumerable<Frag> Split(RenderContext c, float width)
    {
        var frags = base.Split(c, Inner(width)).ToList();
        for (var i = 0; i < frags.Count; i++)
        {
            var dy = i == 0 ? top : 0;
            yield return frags[i].Shift(left, dy, dy + (i == frags.Count - 1 ? bottom : 0));
        }
    }
}

/// <summary>Alignement de l'enfant (horizontal -1/0/1 : gauche/centre/droite ; vertical idem).</summary>
internal sealed class AlignNode(int? horizontal, int? vertical) : Container
{
    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        var size = base.Measure(c, w);
        var cw = horizontal is null ? w : Math.Min(size.W, w);
        var ch = vertical is null ? h : Math.Min(size.H, h);
        var dx = horizontal switch { 0 => (w - cw) / 2, 1 => w - cw, _ => 0 };
        var dy = vertical switch { 0 => (h - ch) / 2, 1 => h - ch, _ => 0 };
        base.Draw(c, x + dx, y + dy, cw, ch);
    }
}

/// <summary>Largeur et/ou hauteur imposées.</summary>
internal sealed class SizeNode(float? width, float? height) : Container
{
    public override (float W, float H) Measure(RenderContext c, float w)
    {
        var size = base.Measure(c, Math.Min(width ?? w, w));
        return (width is { } fw ? Math.Min(fw, w) : size.W, height ?? size.H);
    }

    public override void Draw(RenderContext c, float x, float y, float w, float h) =>
        base.Draw(c, x, y, Math.Min(width ?? w, w), height ?? h);
}

/// <summary>Fond coloré sous l'enfant.</summary>
internal sealed class BackgroundNode(Color color) : Container
{
    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        c.Graphics!.DrawRectangle(new XSolidBrush(RenderContext.ToX(color)), x, y, w, h);
        base.Draw(c, x, y, w, h);
    }
}

/// <summary>Bordures (gauche, haut, droite, bas) autour de l'enfant.</summary>
internal sealed class BorderNode(float left, float top, float right, float bottom) : Container
{
    public Color Color = new(0, 0, 0);

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        var g = c.Graphics!;
        void Line(float width, float x1, float y1, float x2, float y2)
        {
            if (width > 0) g.DrawLine(new XPen(RenderContext.ToX(Color), width), x1, y1, x2, y2);
        }

        Line(top, x, y + top / 2, x + w, y + top / 2);
        Line(bottom, x, y + h - bottom / 2, x + w, y + h - bottom / 2);
        Line(left, x + left / 2, y, x + left / 2, y + h);
        Line(right, x + w - right / 2, y, x + w - right / 2, y + h);
    }
}

/// <summary>Style de texte par défaut pour la descendance.</summary>
internal sealed class StyleNode(Func<TextStyle, TextStyle> style) : Container
{
    protected override bool PassesSplit => true;

    public override void Prepare(TextStyle inherited, bool rtl) => base.Prepare(style(inherited), rtl);
}

/// <summary>Sens de lecture imposé à la descendance.</summary>
internal sealed class DirectionNode(bool rightToLeft) : Container
{
    protected override bool PassesSplit => true;

    public override void Prepare(TextStyle style, bool rtl) => base.Prepare(style, rightToLeft);
}

/// <summary>Rotation de l'enfant autour du centre de sa boîte (degrés, sens horaire).</summary>
internal sealed class RotateNode(float degrees) : Container
{
    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        var g = c.Graphics!;
        var state = g.Save();
        g.RotateAtTransform(degrees, new XPoint(x + w / 2, y + h / 2));
        base.Draw(c, x, y, w, h);
        g.Restore(state);
    }
}
