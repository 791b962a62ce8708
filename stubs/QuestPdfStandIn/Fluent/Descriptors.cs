// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>Items stacked top to bottom.</summary>
public sealed class ColumnDescriptor
{
    private readonly ColumnElement column;

    internal ColumnDescriptor(ColumnElement column)
    {
        this.column = column;
    }

    /// <summary>Vertical gap between items, in points.</summary>
    public void Spacing(float value) => column.Spacing = value;

    /// <summary>Adds an item and returns its container.</summary>
    public IContainer Item()
    {
        var slot = new Slot();
        column.Items.Add(slot);
        return slot;
    }
}

/// <summary>Items side by side: from the left, or from the right in right-to-left content.</summary>
public sealed class RowDescriptor
{
    private readonly RowElement row;

    internal RowDescriptor(RowElement row)
    {
        this.row = row;
    }

    /// <summary>An item that shares the width left by auto items, in proportion to <paramref name="size"/>.</summary>
    public IContainer RelativeItem(float size = 1)
    {
        var slot = new Slot();
        row.Items.Add(new RowElement.Item(false, size, slot));
        return slot;
    }

    /// <summary>An item as wide as its content.</summary>
    public IContainer AutoItem()
    {
        var slot = new Slot();
        row.Items.Add(new RowElement.Item(true, 0, slot));
        return slot;
    }
}

/// <summary>A grid; cells fill rows in order, one cell per column.</summary>
public sealed class TableDescriptor
{
    private readonly TableElement table;

    internal TableDescriptor(TableElement table)
    {
        this.table = table;
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        handler(new TableColumnsDefinitionDescriptor(table));
    }

    /// <summary>Adds the next cell and returns its container.</summary>
    public IContainer Cell()
    {
        var slot = new Slot();
        table.Cells.Add(slot);
        return slot;
    }
}

/// <summary>Declares table columns, first column first (the rightmost one in right-to-left content).</summary>
public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement table;

    internal TableColumnsDefinitionDescriptor(TableElement table)
    {
        this.table = table;
    }

    /// <summary>A column of fixed width in points.</summary>
    public void ConstantColumn(float width) => table.Columns.Add(new TableElement.Column(true, width));

    /// <summary>A column sharing the remaining width in proportion to <paramref name="size"/>.</summary>
    public void RelativeColumn(float size = 1) => table.Columns.Add(new TableElement.Column(false, size));
}

/// <summary>Styles one text element.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextElement text;

    internal TextSpanDescriptor(TextElement text)
    {
        this.text = text;
    }

    public TextSpanDescriptor FontSize(float value)
    {
        text.Style = text.Style.With(size: value);
        return this;
    }

    public TextSpanDescriptor FontColor(string value)
    {
        ColorParser.Parse(value);
        text.Style = text.Style.With(color: value);
        return this;
    }

    /// <summary>Weight 700.</summary>
    public TextSpanDescriptor Bold()
    {
        text.Style = text.Style.With(weight: 700);
        return this;
    }

    /// <summary>Weight 600.</summary>
    public TextSpanDescriptor SemiBold()
    {
        text.Style = text.Style.With(weight: 600);
        return this;
    }
}

/// <summary>Styles a horizontal line.</summary>
public sealed class LineDescriptor
{
    private readonly LineElement line;

    internal LineDescriptor(LineElement line)
    {
        this.line = line;
    }

    public LineDescriptor LineColor(string color)
    {
        line.Color = ColorParser.Parse(color);
        return this;
    }
}
