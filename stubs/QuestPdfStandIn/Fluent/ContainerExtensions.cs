// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>
/// Fills a container. Wrapping elements (alignment, width, padding, border, background,
/// direction) return the container of their single child; content elements end the chain.
/// </summary>
public static class ContainerExtensions
{
    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var column = Fill(container, new ColumnElement());
        handler(new ColumnDescriptor(column));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var row = Fill(container, new RowElement());
        handler(new RowDescriptor(row));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var table = Fill(container, new TableElement());
        handler(new TableDescriptor(table));
        if (table.Columns.Count == 0)
        {
            throw new InvalidOperationException("A table needs at least one column in ColumnsDefinition.");
        }
    }

    /// <summary>A paragraph of text, wrapped at spaces to the available width (and at line feeds).</summary>
    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        return new TextSpanDescriptor(Fill(container, new TextElement(text ?? string.Empty)));
    }

    /// <summary>An encoded image (PNG, WebP, JPEG...) scaled to the available width, keeping its aspect ratio.</summary>
    public static void Image(this IContainer container, byte[] imageData)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        Fill(container, new ImageElement(imageData));
    }

    /// <summary>A full-width horizontal line <paramref name="thickness"/> points thick.</summary>
    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        return new LineDescriptor(Fill(container, new LineElement(thickness)));
    }

    public static IContainer AlignLeft(this IContainer container) => Fill(container, new AlignElement(HorizontalAlignment.Left)).Child;

    public static IContainer AlignCenter(this IContainer container) => Fill(container, new AlignElement(HorizontalAlignment.Center)).Child;

    public static IContainer AlignRight(this IContainer container) => Fill(container, new AlignElement(HorizontalAlignment.Right)).Child;

    /// <summary>Limits the child to this width; without an alignment it sits at the start edge.</summary>
    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        Fill(container, new WidthElement(UnitConversion.ToPoints(value, unit))).Child;

    public static IContainer Padding(this IContainer container, float value) =>
        Fill(container, new PaddingElement(value, value, value, value)).Child;

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Fill(container, new PaddingElement(0, value, 0, value)).Child;

    public static IContainer PaddingHorizontal(this IContainer container, float value) =>
        Fill(container, new PaddingElement(value, 0, value, 0)).Child;

    public static IContainer PaddingTop(this IContainer container, float value) =>
        Fill(container, new PaddingElement(0, value, 0, 0)).Child;

    /// <summary>A border on all four edges, drawn inside the element's box.</summary>
    public static IContainer Border(this IContainer container, float value) =>
        Fill(container, new BorderElement(value, value, value, value)).Child;

    public static IContainer BorderTop(this IContainer container, float value) =>
        Fill(container, new BorderElement(0, value, 0, 0)).Child;

    public static IContainer BorderBottom(this IContainer container, float value) =>
        Fill(container, new BorderElement(0, 0, 0, value)).Child;

    /// <summary>Colours the border created just before in the chain (black when not called).</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        var slot = AsSlot(container);
        if (slot.Owner is not BorderElement border)
        {
            throw new InvalidOperationException("BorderColor must directly follow Border, BorderTop or BorderBottom.");
        }

        border.Color = ColorParser.Parse(color);
        return container;
    }

    /// <summary>Fills the element's box with a colour behind its child.</summary>
    public static IContainer Background(this IContainer container, string color) =>
        Fill(container, new BackgroundElement(ColorParser.Parse(color))).Child;

    /// <summary>Lays the child out left to right, even inside right-to-left content.</summary>
    public static IContainer ContentFromLeftToRight(this IContainer container) =>
        Fill(container, new DirectionElement(rightToLeft: false)).Child;

    private static T Fill<T>(IContainer container, T element) where T : Element => AsSlot(container).Fill(element);

    private static Slot AsSlot(IContainer container)
    {
        ArgumentNullException.ThrowIfNull(container);
        return container as Slot
            ?? throw new ArgumentException("The container does not come from this library.", nameof(container));
    }
}
