// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: the descriptors handed to Column, Row, Table, Layers, Image and
// LineHorizontal.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Colonne : éléments empilés.</summary>
public sealed class ColumnDescriptor
{
    internal readonly ColumnNode Node = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Node.Spacing = RenderContext.Pt(value, unit);

    public IContainer Item()
    {
        var slot = new Container();
        Node.Items.Add(slot);
        return slot;
    }
}

/// <summary>Ligne : éléments côte à côte.</summary>
public sealed class RowDescriptor
{
    internal readonly RowNode Node = new();

    public IContainer RelativeItem(float size = 1) => Add(null, size);

    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RenderContext.Pt(size, unit), 0);

    private Container Add(float? width, float weight)
    {
        var slot = new Container();
        Node.Items.Add((slot, width, weight));
        return slot;
    }
}

/// <summary>Tableau : définition des colonnes, en-tête et cellules.</summary>
public sealed class TableDescriptor
{
    internal readonly TableNode Node = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Node));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Node.HeaderCells));

    public ITableCellContainer Cell() => new TableCellDescriptor(Node.Cells).Cell();
}

/// <summary>Définition des colonnes d'un tableau.</summary>
public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableNode _table;

    internal TableColumnsDefinitionDescriptor(TableNode table) => _table = table;

    public void RelativeColumn(float size = 1) => _table.Columns.Add((null, size));

    public void ConstantColumn(float size, Unit unit = Unit.Point) =>
        _table.Columns.Add((RenderContext.Pt(size, unit), 0));
}

/// <summary>Source de cellules (en-tête ou corps d'un tableau).</summary>
public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;

    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public ITableCellContainer Cell()
    {
        var cell = new Container();
        _cells.Add(cell);
        return cell;
    }
}

/// <summary>Calques : un principal, les autres dessinés dessous.</summary>
public sealed class LayersDescriptor
{
    internal readonly LayersNode Node = new();

    public IContainer Layer() => Add(false);

    public IContainer PrimaryLayer() => Add(true);

    private Container Add(bool primary)
    {
        var slot = new Container();
        Node.Layers.Add((slot, primary));
        return slot;
    }
}

/// <summary>Image posée : ajustée à sa zone.</summary>
public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }

    /// <summary>Ajuste l'image à la zone disponible (c'est le seul mode de ce substitut).</summary>
    public ImageDescriptor FitArea() => this;
}

/// <summary>Filet posé : sa couleur.</summary>
public sealed class LineDescriptor
{
    private readonly LineNode _line;

    internal LineDescriptor(LineNode line) => _line = line;

    public LineDescriptor LineColor(Color color)
    {
        _line.Color = color;
        return this;
    }
}
