// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed class PageSize
{
    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    internal float Width { get; }
    internal float Height { get; }
}

/// <summary>ISO page sizes (portrait).</summary>
public static class PageSizes
{
    private const float PointsPerMillimetre = 72f / 25.4f;

    /// <summary>210 x 297 mm.</summary>
    public static PageSize A4 { get; } = new(210 * PointsPerMillimetre, 297 * PointsPerMillimetre);

    /// <summary>148 x 210 mm.</summary>
    public static PageSize A5 { get; } = new(148 * PointsPerMillimetre, 210 * PointsPerMillimetre);
}
