// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

using QuestPDF.Infrastructure;
using QuestPDF.Layout;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>A composed document that can be written as PDF or rasterized into images.</summary>
public sealed class Document
{
    private readonly DocumentModel model;

    private Document(DocumentModel model)
    {
        this.model = model;
    }

    /// <summary>Runs <paramref name="handler"/> once to describe the pages.</summary>
    public static Document Create(Action<IDocumentContainer> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var model = new DocumentModel();
        handler(model);
        return new Document(model);
    }

    /// <summary>Lays out every page and writes them as one PDF (SkiaSharp's SKDocument).</summary>
    public byte[] GeneratePdf()
    {
        var pages = model.LayOutPages();
        using var output = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(output)
            ?? throw new InvalidOperationException("SkiaSharp could not create a PDF document."))
        {
            foreach (var page in pages)
            {
                var canvas = pdf.BeginPage(page.Width, page.Height);
                page.Draw(canvas);
                pdf.EndPage();
            }

            pdf.Close();
        }

        return output.ToArray();
    }

    /// <summary>
    /// Lays out every page and rasterizes each one to an image at
    /// <see cref="ImageGenerationSettings.RasterDpi"/>; a continuous page is one image as tall as
    /// its content.
    /// </summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.RasterDpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), settings.RasterDpi, "RasterDpi must be positive.");
        }

        if (settings.ImageFormat != ImageFormat.Png)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), settings.ImageFormat, "Unsupported image format.");
        }

        float scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        foreach (var page in model.LayOutPages())
        {
            int widthPx = ToPixels(page.Width * scale);
            int heightPx = ToPixels(page.Height * scale);
            var info = new SKImageInfo(widthPx, heightPx, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info)
                ?? throw new InvalidOperationException($"SkiaSharp could not create a {widthPx}x{heightPx} raster surface.");
            var canvas = surface.Canvas;
            // The whole surface, including a partly covered last pixel row, takes the page colour.
            canvas.Clear(page.Color);
            canvas.Scale(scale);
            page.Draw(canvas);
            canvas.Flush();

            using var snapshot = surface.Snapshot();
            using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidOperationException("SkiaSharp could not encode the page as PNG.");
            images.Add(encoded.ToArray());
        }

        return images;
    }

    // Sizes that are whole pixels up to float noise (576 dots * 72 / 203 * 203 / 72) stay whole.
    private static int ToPixels(float size) => Math.Max(1, (int)Math.Ceiling(size - 0.01f));
}

/// <summary>Adds pages to a document.</summary>
public static class DocumentContainerExtensions
{
    /// <summary>Adds a page (or a run of pages, when content overflows) described by <paramref name="handler"/>.</summary>
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var model = container as DocumentModel
            ?? throw new ArgumentException("The container does not come from Document.Create.", nameof(container));
        var page = new PageModel();
        handler(new PageDescriptor(page));
        model.Pages.Add(page);
    }
}
