// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp
// (and shapes text with HarfBuzz). Only the members that the runtime's printing code calls exist.

using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Process-wide settings. Both are plain settable properties in this stand-in.</summary>
public static class Settings
{
    /// <summary>The licence the caller declares; recorded only, nothing checks it.</summary>
    public static LicenseType? License { get; set; }

    /// <summary>
    /// Whether installed fonts may be used. This stand-in has no embedded fonts, so text is always
    /// drawn with fonts found through SkiaSharp's font manager; the value is only recorded.
    /// </summary>
    public static bool UseSystemFonts { get; set; } = true;
}
