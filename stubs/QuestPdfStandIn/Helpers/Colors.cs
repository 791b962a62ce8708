// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.

namespace QuestPDF.Helpers;

/// <summary>
/// Named colours as "#RRGGBB" strings. The grey shades are the Material Design grey palette
/// (Lighten5 = 50 ... Medium = 500 ... Darken4 = 900).
/// </summary>
public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Lighten5 = "#FAFAFA";
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten1 = "#BDBDBD";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
        public const string Darken3 = "#424242";
        public const string Darken4 = "#212121";
    }
}
