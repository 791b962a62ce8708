// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Infrastructure;

/// <summary>Length units. Point (1/72 inch) is value 0, so a literal 0 passed as a unit means points.</summary>
public enum Unit
{
    Point = 0,
    Millimetre = 1,
}

/// <summary>Licence kinds the runtime declares.</summary>
public enum LicenseType
{
    Professional,
}

/// <summary>Raster image formats that <see cref="ImageGenerationSettings"/> can ask for.</summary>
public enum ImageFormat
{
    Png,
}

/// <summary>Compression quality; PNG is lossless, so it does not change the pixels.</summary>
public enum ImageCompressionQuality
{
    Best,
}

internal static class UnitConversion
{
    public static float ToPoints(float value, Unit unit) => unit switch
    {
        Unit.Point => value,
        Unit.Millimetre => value * 72f / 25.4f,
        _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unsupported unit."),
    };
}
