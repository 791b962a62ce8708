// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.
// Document and page models, and pagination.

using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Layout;

internal sealed class DocumentModel : IDocumentContainer
{
    public List<PageModel> Pages { get; } = [];

    public List<LaidOutPage> LayOutPages()
    {
        var result = new List<LaidOutPage>();
        foreach (var page in Pages)
        {
            result.AddRange(page.LayOut());
        }

        return result;
    }
}

/// <summary>One physical page, ready to draw on a canvas whose unit is the point.</summary>
internal sealed record LaidOutPage(float Width, float Height, SKColor Color, Action<SKCanvas> Draw);

internal sealed class PageModel
{
    private const float MinimumContentHeight = 1f;

    // A4 in points unless Size or ContinuousSize says otherwise.
    public float Width { get; set; } = 210 * 72f / 25.4f;
    public float Height { get; set; } = 297 * 72f / 25.4f;
    public bool Continuous { get; set; }
    public float MarginLeft { get; set; }
    public float MarginRight { get; set; }
    public float MarginTop { get; set; }
    public float MarginBottom { get; set; }
    public SKColor Color { get; set; } = SKColors.White;
    public bool RightToLeft { get; set; }
    public TextStyle DefaultStyle { get; set; } = TextStyle.Empty;
    public Slot Header { get; } = new();
    public Slot Content { get; } = new();
    public Slot Footer { get; } = new();

    public IEnumerable<LaidOutPage> LayOut()
    {
        var context = new LayoutContext(RightToLeft, DefaultStyle, null);
        float contentWidth = Math.Max(1f, Width - MarginLeft - MarginRight);
        // Header and footer are measured once, and each page drawn from this model reuses those
        // two heights. QuestPDF instead lays out its page decoration again for every page.
        float headerHeight = Header.Measure(context, contentWidth).Height;
        float footerHeight = Footer.Measure(context, contentWidth).Height;

        if (Continuous)
        {
            float contentHeight = Content.Measure(context, contentWidth).Height;
            float height = MarginTop + headerHeight + contentHeight + footerHeight + MarginBottom;
            height = Math.Max(1f, height);
            Element content = Content;
            yield return new LaidOutPage(Width, height, Color, canvas =>
                DrawPage(canvas, context, height, contentWidth, headerHeight, contentHeight, footerHeight, content));
            yield break;
        }

        float available = Math.Max(MinimumContentHeight, Height - MarginTop - MarginBottom - headerHeight - footerHeight);
        Element? remaining = Content;
        int guard = 0;
        while (remaining is not null)
        {
            var (head, tail) = remaining.Split(context, contentWidth, available);
            Element pageContent = head;
            yield return new LaidOutPage(Width, Height, Color, canvas =>
                DrawPage(canvas, context, Height, contentWidth, headerHeight, available, footerHeight, pageContent));
            remaining = tail;
            // Content that never finishes splitting stops this loop after 10,000 pages with an
            // InvalidOperationException. QuestPDF reports layout that makes no progress with its
            // own DocumentLayoutException, so callers that catch that type will not catch this
            // one.
            if (++guard > 10_000)
            {
                throw new InvalidOperationException("The content did not fit after 10000 pages; layout is not making progress.");
            }
        }
    }

    private void DrawPage(
        SKCanvas canvas,
        LayoutContext context,
        float pageHeight,
        float contentWidth,
        float headerHeight,
        float contentHeight,
        float footerHeight,
        Element content)
    {
        if (Color.Alpha > 0)
        {
            using var paint = new SKPaint { Color = Color, Style = SKPaintStyle.Fill };
            canvas.DrawRect(0, 0, Width, pageHeight, paint);
        }

        float left = MarginLeft;
        float top = MarginTop;
        Header.Draw(context, canvas, SKRect.Create(left, top, contentWidth, headerHeight));
        content.Draw(context, canvas, SKRect.Create(left, top + headerHeight, contentWidth, contentHeight));
        Footer.Draw(context, canvas, SKRect.Create(left, pageHeight - MarginBottom - footerHeight, contentWidth, footerHeight));
    }
}

internal static class ColorParser
{
    public static SKColor Parse(string color)
    {
        ArgumentNullException.ThrowIfNull(color);
        if (!SKColor.TryParse(color, out var parsed))
        {
            throw new ArgumentException($"'{color}' is not a colour in #RRGGBB or #AARRGGBB form.", nameof(color));
        }

        return parsed;
    }
}
