// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.
// The element tree: each element measures itself for a given width, draws into a box, and some
// split themselves between pages.

using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Layout;

/// <summary>
/// Builds the element tree that pages lay out. Each element reports its size for an offered width,
/// draws into a box of that width, and may split into a part that fits a given height plus the
/// rest. A wrapper holds its one child in a Slot, and when that child splits, the wrapper clones
/// itself around each part, so padding, borders and backgrounds appear on both pages. Direction,
/// inherited text style and requested alignment travel down in a LayoutContext, which a wrapper can
/// change for its child. Columns and tables split themselves. Wrappers and slots split only when
/// their child does. Rows, text, images and lines stay whole.
/// </summary>
internal enum HorizontalAlignment
{
    Left,
    Center,
    Right,
}

/// <summary>What flows down the tree: direction, inherited text style and the text alignment asked for.</summary>
internal sealed record LayoutContext(bool RightToLeft, TextStyle Style, HorizontalAlignment? Alignment);

/// <summary>Natural width (at most the width offered, except for overflow) and height at the offered width.</summary>
internal readonly record struct Size(float Width, float Height);

internal abstract class Element
{
    protected const float Epsilon = 0.01f;

    /// <summary>Size when offered <paramref name="width"/>.</summary>
    public abstract Size Measure(LayoutContext context, float width);

    /// <summary>Draws into <paramref name="box"/>, whose width is the one the element was laid out for.</summary>
    public abstract void Draw(LayoutContext context, SKCanvas canvas, SKRect box);

    /// <summary>
    /// Splits into a part that fits into <paramref name="height"/> and the rest. Elements that
    /// cannot split return themselves whole and no rest, whether they fit or not.
    /// </summary>
    public virtual (Element Head, Element? Tail) Split(LayoutContext context, float width, float height) => (this, null);
}

/// <summary>A container that holds at most one child; empty slots take no space.</summary>
internal sealed class Slot : Element, IContainer
{
    public Slot(Element? owner = null)
    {
        Owner = owner;
    }

    /// <summary>The wrapping element whose child this slot is, if any.</summary>
    public Element? Owner { get; }

    public Element? Child { get; private set; }

    public T Fill<T>(T element) where T : Element
    {
        if (Child is not null)
        {
            throw new InvalidOperationException("This container already has content; a container takes exactly one child.");
        }

        Child = element;
        return element;
    }

    public override Size Measure(LayoutContext context, float width) =>
        Child?.Measure(context, width) ?? new Size(0, 0);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box) =>
        Child?.Draw(context, canvas, box);

    public override (Element Head, Element? Tail) Split(LayoutContext context, float width, float height) =>
        Child is null ? (this, null) : Child.Split(context, width, height);
}

/// <summary>An element with one child that it decorates or constrains.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper()
    {
        Child = new Slot(this);
    }

    public Slot Child { get; private set; }

    protected virtual float VerticalInset => 0;

    protected virtual LayoutContext ChildContext(LayoutContext context) => context;

    protected virtual float ChildWidth(float width) => width;

    public override (Element Head, Element? Tail) Split(LayoutContext context, float width, float height)
    {
        var (head, tail) = Child.Split(ChildContext(context), ChildWidth(width), height - VerticalInset);
        return tail is null ? (this, null) : (CloneWith(head), CloneWith(tail));
    }

    private Wrapper CloneWith(Element child)
    {
        var clone = (Wrapper)MemberwiseClone();
        clone.Child = new Slot(clone);
        clone.Child.Fill(child);
        return clone;
    }
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
{
    protected override float VerticalInset => top + bottom;

    protected override float ChildWidth(float width) => Math.Max(0, width - left - right);

    public override Size Measure(LayoutContext context, float width)
    {
        var child = Child.Measure(context, ChildWidth(width));
        return new Size(child.Width + left + right, child.Height + top + bottom);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box) =>
        Child.Draw(context, canvas, new SKRect(box.Left + left, box.Top + top, Math.Max(box.Left + left, box.Right - right), Math.Max(box.Top + top, box.Bottom - bottom)));
}

/// <summary>Border strokes drawn inside the box edges, over the child; they take no space.</summary>
internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
{
    public SKColor Color { get; set; } = SKColors.Black;

    public override Size Measure(LayoutContext context, float width) => Child.Measure(context, width);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        Child.Draw(context, canvas, box);
        using var paint = new SKPaint { Color = Color, Style = SKPaintStyle.Fill, IsAntialias = true };
        if (top > 0)
        {
            canvas.DrawRect(SKRect.Create(box.Left, box.Top, box.Width, top), paint);
        }

        if (bottom > 0)
        {
            canvas.DrawRect(SKRect.Create(box.Left, box.Bottom - bottom, box.Width, bottom), paint);
        }

        if (left > 0)
        {
            canvas.DrawRect(SKRect.Create(box.Left, box.Top, left, box.Height), paint);
        }

        if (right > 0)
        {
            canvas.DrawRect(SKRect.Create(box.Right - right, box.Top, right, box.Height), paint);
        }
    }
}

internal sealed class BackgroundElement(SKColor color) : Wrapper
{
    public override Size Measure(LayoutContext context, float width) => Child.Measure(context, width);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        using var paint = new SKPaint { Color = color, Style = SKPaintStyle.Fill };
        canvas.DrawRect(box, paint);
        Child.Draw(context, canvas, box);
    }
}

/// <summary>Places the child, at its natural width, at the left, centre or right of the box; text inside aligns the same way.</summary>
internal sealed class AlignElement(HorizontalAlignment alignment) : Wrapper
{
    protected override LayoutContext ChildContext(LayoutContext context) => context with { Alignment = alignment };

    public override Size Measure(LayoutContext context, float width) => Child.Measure(ChildContext(context), width);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        var childContext = ChildContext(context);
        float childWidth = Math.Min(Child.Measure(childContext, box.Width).Width, box.Width);
        float x = alignment switch
        {
            HorizontalAlignment.Left => box.Left,
            HorizontalAlignment.Right => box.Right - childWidth,
            _ => box.Left + (box.Width - childWidth) / 2,
        };
        Child.Draw(childContext, canvas, new SKRect(x, box.Top, x + childWidth, box.Bottom));
    }
}

/// <summary>Gives the child a fixed width (or less, when less is offered).</summary>
internal sealed class WidthElement(float fixedWidth) : Wrapper
{
    protected override float ChildWidth(float width) => Math.Min(fixedWidth, width);

    public override Size Measure(LayoutContext context, float width)
    {
        float childWidth = ChildWidth(width);
        return new Size(childWidth, Child.Measure(context, childWidth).Height);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        float childWidth = ChildWidth(box.Width);
        float x = context.RightToLeft ? box.Right - childWidth : box.Left;
        Child.Draw(context, canvas, new SKRect(x, box.Top, x + childWidth, box.Bottom));
    }
}

internal sealed class DirectionElement(bool rightToLeft) : Wrapper
{
    protected override LayoutContext ChildContext(LayoutContext context) => context with { RightToLeft = rightToLeft };

    public override Size Measure(LayoutContext context, float width) => Child.Measure(ChildContext(context), width);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box) => Child.Draw(ChildContext(context), canvas, box);
}

/// <summary>Items stacked top to bottom with a gap; splits between items (or inside the first item that does not fit).</summary>
internal sealed class ColumnElement : Element
{
    public float Spacing { get; set; }

    public List<Element> Items { get; } = [];

    public override Size Measure(LayoutContext context, float width)
    {
        float naturalWidth = 0;
        float height = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var item = Items[i].Measure(context, width);
            naturalWidth = Math.Max(naturalWidth, item.Width);
            height += item.Height + (i > 0 ? Spacing : 0);
        }

        return new Size(Math.Min(naturalWidth, width), height);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        float y = box.Top;
        foreach (var item in Items)
        {
            float height = item.Measure(context, box.Width).Height;
            item.Draw(context, canvas, new SKRect(box.Left, y, box.Right, y + height));
            y += height + Spacing;
        }
    }

    public override (Element Head, Element? Tail) Split(LayoutContext context, float width, float height)
    {
        float used = 0;
        int fitting = 0;
        for (; fitting < Items.Count; fitting++)
        {
            float next = used + (fitting > 0 ? Spacing : 0) + Items[fitting].Measure(context, width).Height;
            if (next > height + Epsilon)
            {
                break;
            }

            used = next;
        }

        if (fitting == Items.Count)
        {
            return (this, null);
        }

        // Try to put part of the first item that does not fit on this page.
        float room = fitting == 0 ? height : height - used - Spacing;
        if (room > Epsilon)
        {
            var (head, tail) = Items[fitting].Split(context, width, room);
            if (tail is not null && head.Measure(context, width).Height <= room + Epsilon)
            {
                var headItems = Items.Take(fitting).Append(head);
                var tailItems = Items.Skip(fitting + 1).Prepend(tail);
                return (Copy(headItems), Copy(tailItems));
            }
        }

        // When not even part of the first item fits, that item is placed on this page by itself
        // although it is taller than the height offered. QuestPDF instead throws a layout
        // exception for content that cannot fit on an empty page.
        if (fitting == 0)
        {
            // Nothing fits and nothing splits: the first item overflows this page alone.
            fitting = 1;
            if (Items.Count == 1)
            {
                return (this, null);
            }
        }

        return (Copy(Items.Take(fitting)), Copy(Items.Skip(fitting)));
    }

    private ColumnElement Copy(IEnumerable<Element> items)
    {
        var column = new ColumnElement { Spacing = Spacing };
        column.Items.AddRange(items);
        return column;
    }
}

/// <summary>Items side by side, the first at the start edge (the right in right-to-left content).</summary>
internal sealed class RowElement : Element
{
    public sealed record Item(bool Auto, float Weight, Slot Content);

    public List<Item> Items { get; } = [];

    private float[] Widths(LayoutContext context, float width)
    {
        var widths = new float[Items.Count];
        float autoTotal = 0;
        float weightTotal = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Auto)
            {
                widths[i] = Math.Min(Items[i].Content.Measure(context, width).Width, Math.Max(0, width - autoTotal));
                autoTotal += widths[i];
            }
            else
            {
                weightTotal += Math.Max(0, Items[i].Weight);
            }
        }

        float remaining = Math.Max(0, width - autoTotal);
        for (int i = 0; i < Items.Count; i++)
        {
            if (!Items[i].Auto)
            {
                widths[i] = weightTotal > 0 ? remaining * Math.Max(0, Items[i].Weight) / weightTotal : 0;
            }
        }

        return widths;
    }

    /// <summary>
    /// RowElement keeps the default Split, so a row taller than the space left always moves on
    /// whole. QuestPDF's Row instead continues its items on the next page.
    /// </summary>
    public override Size Measure(LayoutContext context, float width)
    {
        var widths = Widths(context, width);
        float height = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            height = Math.Max(height, Items[i].Content.Measure(context, widths[i]).Height);
        }

        bool anyRelative = Items.Any(item => !item.Auto);
        return new Size(anyRelative ? width : widths.Sum(), height);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        var widths = Widths(context, box.Width);
        float x = context.RightToLeft ? box.Right : box.Left;
        for (int i = 0; i < Items.Count; i++)
        {
            var cell = context.RightToLeft
                ? new SKRect(x - widths[i], box.Top, x, box.Bottom)
                : new SKRect(x, box.Top, x + widths[i], box.Bottom);
            Items[i].Content.Draw(context, canvas, cell);
            x += context.RightToLeft ? -widths[i] : widths[i];
        }
    }
}

/// <summary>A grid of constant and relative columns; the first column is at the start edge. Splits between rows.</summary>
internal sealed class TableElement : Element
{
    public sealed record Column(bool Constant, float Value);

    public List<Column> Columns { get; } = [];

    public List<Element> Cells { get; } = [];

    private int RowCount => Columns.Count == 0 ? 0 : (Cells.Count + Columns.Count - 1) / Columns.Count;

    private float[] ColumnWidths(float width)
    {
        var widths = new float[Columns.Count];
        float constantTotal = Columns.Where(c => c.Constant).Sum(c => c.Value);
        float weightTotal = Columns.Where(c => !c.Constant).Sum(c => Math.Max(0, c.Value));
        float remaining = Math.Max(0, width - constantTotal);
        for (int i = 0; i < Columns.Count; i++)
        {
            widths[i] = Columns[i].Constant
                ? Columns[i].Value
                : weightTotal > 0 ? remaining * Math.Max(0, Columns[i].Value) / weightTotal : 0;
        }

        return widths;
    }

    private float RowHeight(LayoutContext context, float[] widths, int row)
    {
        float height = 0;
        for (int column = 0; column < Columns.Count; column++)
        {
            int index = row * Columns.Count + column;
            if (index < Cells.Count)
            {
                height = Math.Max(height, Cells[index].Measure(context, widths[column]).Height);
            }
        }

        return height;
    }

    public override Size Measure(LayoutContext context, float width)
    {
        var widths = ColumnWidths(width);
        float height = 0;
        for (int row = 0; row < RowCount; row++)
        {
            height += RowHeight(context, widths, row);
        }

        return new Size(width, height);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        var widths = ColumnWidths(box.Width);
        float y = box.Top;
        for (int row = 0; row < RowCount; row++)
        {
            float rowHeight = RowHeight(context, widths, row);
            float x = context.RightToLeft ? box.Right : box.Left;
            for (int column = 0; column < Columns.Count; column++)
            {
                int index = row * Columns.Count + column;
                var cell = context.RightToLeft
                    ? new SKRect(x - widths[column], y, x, y + rowHeight)
                    : new SKRect(x, y, x + widths[column], y + rowHeight);
                if (index < Cells.Count)
                {
                    Cells[index].Draw(context, canvas, cell);
                }

                x += context.RightToLeft ? -widths[column] : widths[column];
            }

            y += rowHeight;
        }
    }

    public override (Element Head, Element? Tail) Split(LayoutContext context, float width, float height)
    {
        var widths = ColumnWidths(width);
        float used = 0;
        int rows = 0;
        for (; rows < RowCount; rows++)
        {
            float next = used + RowHeight(context, widths, rows);
            if (next > height + Epsilon)
            {
                break;
            }

            used = next;
        }

        if (rows == RowCount || rows == 0)
        {
            return (this, null);
        }

        int cut = rows * Columns.Count;
        return (Copy(Cells.Take(cut)), Copy(Cells.Skip(cut)));
    }

    private TableElement Copy(IEnumerable<Element> cells)
    {
        var table = new TableElement();
        table.Columns.AddRange(Columns);
        table.Cells.AddRange(cells);
        return table;
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public SKColor Color { get; set; } = SKColors.Black;

    public override Size Measure(LayoutContext context, float width) => new(width, thickness);

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        using var paint = new SKPaint { Color = Color, Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawRect(SKRect.Create(box.Left, box.Top, box.Width, thickness), paint);
    }
}

/// <summary>A decoded image scaled to the offered width, keeping its aspect ratio.</summary>
internal sealed class ImageElement : Element
{
    private readonly SKImage image;

    public ImageElement(byte[] data)
    {
        image = SKImage.FromEncodedData(data)
            ?? throw new ArgumentException("The image data could not be decoded (PNG, WebP, JPEG, GIF, BMP are accepted).", nameof(data));
    }

    public override Size Measure(LayoutContext context, float width) =>
        new(width, width * image.Height / Math.Max(1, image.Width));

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        float height = box.Width * image.Height / Math.Max(1, image.Width);
        var destination = SKRect.Create(box.Left, box.Top, box.Width, height);
        // Pixel-crisp when enlarging (QR codes, barcodes), smooth when reducing (logos).
        float deviceScale = canvas.TotalMatrix.ScaleX * box.Width / Math.Max(1, image.Width);
        var sampling = deviceScale >= 1
            ? new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None)
            : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        canvas.DrawImage(image, destination, sampling);
    }
}

/// <summary>A paragraph of text in the inherited style with this element's overrides.</summary>
internal sealed class TextElement(string text) : Element
{
    private readonly Dictionary<(float Width, bool RightToLeft, TextStyle Style), TextLayout> cache = [];

    public TextStyle Style { get; set; } = TextStyle.Empty;

    private TextLayout LayOut(LayoutContext context, float width)
    {
        var style = Style.Over(context.Style);
        var key = (MathF.Round(width, 3), context.RightToLeft, context.Style);
        lock (cache)
        {
            if (!cache.TryGetValue(key, out var layout))
            {
                layout = TextEngine.LayOut(text, ResolvedTextStyle.From(style), context.RightToLeft, width);
                cache[key] = layout;
            }

            return layout;
        }
    }

    /// <summary>
    /// TextElement keeps the default Split, so a paragraph that does not fit moves to the next page
    /// whole. QuestPDF instead breaks a long paragraph between lines across pages.
    /// </summary>
    public override Size Measure(LayoutContext context, float width)
    {
        var layout = LayOut(context, width);
        return new Size(layout.Width, layout.Height);
    }

    public override void Draw(LayoutContext context, SKCanvas canvas, SKRect box)
    {
        var layout = LayOut(context, box.Width);
        var alignment = context.Alignment ?? (context.RightToLeft ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        float y = box.Top;
        foreach (var line in layout.Lines)
        {
            float x = alignment switch
            {
                HorizontalAlignment.Left => box.Left,
                HorizontalAlignment.Right => box.Right - line.Width,
                _ => box.Left + (box.Width - line.Width) / 2,
            };
            TextEngine.DrawLine(canvas, line, x, y + line.Ascent, layout.Color);
            y += line.Height;
        }
    }
}
