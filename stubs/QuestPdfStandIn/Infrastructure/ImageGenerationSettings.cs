// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Infrastructure;

/// <summary>How <c>Document.GenerateImages</c> rasterizes pages.</summary>
public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;

    public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.Best;

    /// <summary>Pixels per inch; one point becomes RasterDpi / 72 pixels.</summary>
    public int RasterDpi { get; set; } = 144;
}
