// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>Builds text styles; each call returns a new style.</summary>
public static class TextStyleExtensions
{
    /// <summary>The font family to look up; characters it lacks fall back to a font that has them.</summary>
    public static TextStyle FontFamily(this TextStyle style, string value) => style.With(family: value);

    /// <summary>Font size in points.</summary>
    public static TextStyle FontSize(this TextStyle style, float value) => style.With(size: value);

    public static TextStyle FontColor(this TextStyle style, string value)
    {
        ColorParser.Parse(value);
        return style.With(color: value);
    }
}
