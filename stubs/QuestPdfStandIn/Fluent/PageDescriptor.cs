// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>Describes one page: size, margins, colour, direction, default text style and its slots.</summary>
public sealed class PageDescriptor
{
    private readonly PageModel page;

    internal PageDescriptor(PageModel page)
    {
        this.page = page;
    }

    /// <summary>A fixed page size; content taller than the page continues on further pages.</summary>
    public void Size(PageSize pageSize)
    {
        ArgumentNullException.ThrowIfNull(pageSize);
        page.Width = pageSize.Width;
        page.Height = pageSize.Height;
        page.Continuous = false;
    }

    /// <summary>A page of fixed width whose height grows with its content: always a single page.</summary>
    public void ContinuousSize(float width, Unit unit = Unit.Point)
    {
        page.Width = UnitConversion.ToPoints(width, unit);
        page.Continuous = true;
    }

    public void Margin(float value, Unit unit = Unit.Point)
    {
        float points = UnitConversion.ToPoints(value, unit);
        page.MarginLeft = page.MarginRight = page.MarginTop = page.MarginBottom = points;
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point)
    {
        float points = UnitConversion.ToPoints(value, unit);
        page.MarginLeft = page.MarginRight = points;
    }

    public void MarginVertical(float value, Unit unit = Unit.Point)
    {
        float points = UnitConversion.ToPoints(value, unit);
        page.MarginTop = page.MarginBottom = points;
    }

    /// <summary>The colour the page is filled with before anything is drawn.</summary>
    public void PageColor(string color) => page.Color = ColorParser.Parse(color);

    /// <summary>Lays the page out right to left: row items and table columns start at the right, text aligns right.</summary>
    public void ContentFromRightToLeft() => page.RightToLeft = true;

    /// <summary>The text style every text on the page starts from.</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        page.DefaultStyle = handler(TextStyle.Empty) ?? TextStyle.Empty;
    }

    /// <summary>Drawn at the top of every page.</summary>
    public IContainer Header() => page.Header;

    /// <summary>The main content, between header and footer.</summary>
    public IContainer Content() => page.Content;

    /// <summary>Drawn at the bottom of every page.</summary>
    public IContainer Footer() => page.Footer;
}
