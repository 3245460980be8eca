// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: column, row, table and layers. A column and a table split into
// fragments so that the page flow can break between their items and rows.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Éléments empilés verticalement, séparés par un espacement.</summary>
internal sealed class ColumnNode : Node
{
    public readonly List<Container> Items = [];
    public float Spacing;

    public override void Prepare(TextStyle style, bool rtl) => Items.ForEach(i => i.Prepare(style, rtl));

    public override (float W, float H) Measure(RenderContext c, float width)
    {
        float w = 0, h = 0;
        foreach (var item in Items)
        {
            var size = item.Measure(c, width);
            w = Math.Max(w, size.W);
            h += size.H;
        }

        return (w, h + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        foreach (var item in Items)
        {
            var height = item.Measure(c, w).H;
            item.Draw(c, x, y, w, height);
            y += height + Spacing;
        }
    }

    public override IEnumerable<Frag> Split(RenderContext c, float width)
    {
        if (Items.Count == 0) return base.Split(c, width);
        var frags = new List<Frag>();
        foreach (var item in Items)
        {
            var first = frags.Count;
            frags.AddRange(item.Split(c, width));
            if (first > 0 && frags.Count > first) frags[first].SpaceBefore += Spacing;
        }

        return frags;
    }
}

/// <summary>Éléments côte à côte : largeurs fixes, le reste partagé au prorata des poids.</summary>
internal sealed class RowNode : Node
{
    public readonly List<(Container Slot, float? Fixed, float Weight)> Items = [];
    private bool _rtl;

    internal static float[] Widths(IReadOnlyList<(float? Fixed, float Weight)> parts, float width)
    {
        var fixedSum = parts.Sum(p => p.Fixed ?? 0);
        var weights = parts.Where(p => p.Fixed is null).Sum(p => p.Weight);
        var rest = Math.Max(0, width - fixedSum);
        return parts.Select(p => p.Fixed ?? (weights > 0 ? rest * p.Weight / weights : 0)).ToArray();
    }

    private float[] Widths(float width) => Widths(Items.Select(i => (i.Fixed, i.Weight)).ToList(), width);

    public override void Prepare(TextStyle style, bool rtl)
    {
        _rtl = rtl;
        Items.ForEach(i => i.Slot.Prepare(style, rtl));
    }

    public override (float W, float H) Measure(RenderContext c, float width)
    {
        var widths = Widths(width);
        var h = Items.Select((item, i) => item.Slot.Measure(c, widths[i]).H).DefaultIfEmpty(0).Max();
        var natural = Items.Any(i => i.Fixed is null) ? width : Math.Min(width, widths.Sum());
        return (natural, h);
    }

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        var widths = Widths(w);
        float offset = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var left = _rtl ? w - offset - widths[i] : offset;
            Items[i].Slot.Draw(c, x + left, y, widths[i], h);
            offset += widths[i];
        }
    }
}

/// <summary>Tableau : colonnes définies, cellules posées ligne par ligne (avec fusion de colonnes),
/// en-tête répété en haut de chaque page.</summary>
internal sealed class TableNode : Node
{
    public readonly List<(float? Fixed, float Weight)> Columns = [];
    public readonly List<Container> HeaderCells = [];
    public readonly List<Container> Cells = [];
    private bool _rtl;

    public override void Prepare(TextStyle style, bool rtl)
    {
        _rtl = rtl;
        foreach (var cell in HeaderCells.Concat(Cells)) cell.Prepare(style, rtl);
    }

    private List<List<(Container Cell, int Column)>> Rows(List<Container> cells)
    {
        var rows = new List<List<(Container, int)>>();
        var row = new List<(Container, int)>();
        var column = 0;
        var count = Math.Max(1, Columns.Count);
        foreach (var cell in cells)
        {
            var span = Math.Clamp(cell.ColumnSpan, 1, count);
            if (column + span > count)
            {
                rows.Add(row);
                (row, column) = ([], 0);
            }

            row.Add((cell, column));
            column += span;
            if (column >= count)
            {
                rows.Add(row);
                (row, column) = ([], 0);
            }
        }

        if (row.Count > 0) rows.Add(row);
        return rows;
    }

    private (float X, float W)[] Place(List<(Container Cell, int Column)> row, float width)
    {
        var widths = RowNode.Widths(Columns, width);
        return row.Select(entry =>
        {
            var span = Math.Clamp(entry.Cell.ColumnSpan, 1, widths.Length);
            var x = widths.Take(entry.Column).Sum();
            var w = widths.Skip(entry.Column).Take(span).Sum();
            return (_rtl ? width - x - w : x, w);
        }).ToArray();
    }

    private Frag RowFrag(RenderContext c, List<(Container Cell, int Column)> row, float width)
    {
        var boxes = Place(row, width);
        var height = row.Select((entry, i) => entry.Cell.Measure(c, boxes[i].W).H).DefaultIfEmpty(0).Max();
        return new Frag(height, (rc, x, y) =>
        {
            for (var i = 0; i < row.Count; i++) row[i].Cell.Draw(rc, x + boxes[i].X, y, boxes[i].W, height);
        });
    }

    public override IEnumerable<Frag> Split(RenderContext c, float width)
    {
        var header = Rows(HeaderCells).Select(r => RowFrag(c, r, width)).ToList();
        Frag? headerFrag = null;
        if (header.Count > 0)
        {
            headerFrag = new Frag(header.Sum(f => f.Height), (rc, x, y) =>
            {
                foreach (var f in header)
                {
                    f.Draw(rc, x, y);
                    y += f.Height;
                }
            }) { KeepWithNext = true };
            yield return headerFrag;
        }

        var rows = Rows(Cells);
        if (rows.Count == 0 && headerFrag is null) yield return new Frag(0, (_, _, _) => { });
        foreach (var row in rows)
        {
            var frag = RowFrag(c, row, width);
            frag.Header = headerFrag;
            yield return frag;
        }
    }

    public override (float W, float H) Measure(RenderContext c, float width) =>
        (width, Split(c, width).Sum(f => f.Height));

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        foreach (var frag in Split(c, w))
        {
            frag.Draw(c, x, y);
            y += frag.Height;
        }
    }
}

/// <summary>Calques superposés ; les calques secondaires (filigranes) sont dessinés sous le
/// calque principal, sur chaque page où celui-ci s'étend.</summary>
internal sealed class LayersNode : Node
{
    public readonly List<(Container Slot, bool Primary)> Layers = [];

    /// <summary>
    /// With no primary layer this stub lays out an empty container, and with several it uses the
    /// first, whereas QuestPDF requires exactly one primary layer and reports a composition error
    /// otherwise.
    /// </summary>
    private Container Primary => Layers.FirstOrDefault(l => l.Primary).Slot ?? new Container();

    private IEnumerable<Container> Secondary => Layers.Where(l => !l.Primary).Select(l => l.Slot);

    public override void Prepare(TextStyle style, bool rtl) => Layers.ForEach(l => l.Slot.Prepare(style, rtl));

    public override (float W, float H) Measure(RenderContext c, float width) => Primary.Measure(c, width);

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        // Every secondary layer is drawn before the primary one, so all of them end up underneath
        // it; QuestPDF stacks layers in the order they were declared, so a secondary layer added
        // after the primary lies on top.
        foreach (var layer in Secondary) layer.Draw(c, x, y, w, h);
        Primary.Draw(c, x, y, w, h);
    }

    public override IEnumerable<Frag> Split(RenderContext c, float width)
    {
        Action<RenderContext, XRect> overlay = (rc, area) =>
        {
            foreach (var layer in Secondary)
                layer.Draw(rc, (float)area.X, (float)area.Y, (float)area.Width, (float)area.Height);
        };
        foreach (var frag in Primary.Split(c, width))
        {
            frag.Overlays = [.. frag.Overlays ?? [], overlay];
            yield return frag;
        }
    }
}
