// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.
// Font lookup through SkiaSharp's font manager, with per-character fallback, and the HarfBuzz
// font used to shape each typeface.

using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Layout;

internal sealed record ResolvedTextStyle(string? Family, float Size, SKColor Color, int Weight)
{
    private const float DefaultSize = 12;

    public static ResolvedTextStyle From(TextStyle style) => new(
        string.IsNullOrWhiteSpace(style.Family) ? null : style.Family.Trim(),
        style.Size is > 0 ? style.Size.Value : DefaultSize,
        style.Color is null ? SKColors.Black : ColorParser.Parse(style.Color),
        style.Weight ?? 400);
}

/// <summary>A typeface with its HarfBuzz font and its vertical metrics per em.</summary>
internal sealed class FontFace
{
    private readonly HarfBuzzSharp.Blob blob;
    private readonly HarfBuzzSharp.Face face;

    public FontFace(SKTypeface typeface)
    {
        Typeface = typeface;
        var stream = typeface.OpenStream(out int index)
            ?? throw new InvalidOperationException($"The font data of '{typeface.FamilyName}' cannot be read.");
        blob = stream.ToHarfBuzzBlob();
        face = new HarfBuzzSharp.Face(blob, index);
        UnitsPerEm = typeface.UnitsPerEm > 0 ? typeface.UnitsPerEm : 1000;
        Shaper = new HarfBuzzSharp.Font(face);
        Shaper.SetScale(UnitsPerEm, UnitsPerEm);
        Shaper.SetFunctionsOpenType();

        using var font = new SKFont(typeface, 1000);
        font.GetFontMetrics(out var metrics);
        Ascent = -metrics.Ascent / 1000f;
        Descent = metrics.Descent / 1000f;
        Leading = Math.Max(0, metrics.Leading / 1000f);
    }

    public SKTypeface Typeface { get; }

    public HarfBuzzSharp.Font Shaper { get; }

    public object Gate { get; } = new();

    public int UnitsPerEm { get; }

    public float Ascent { get; }

    public float Descent { get; }

    public float Leading { get; }

    public bool Has(int codepoint) => Typeface.ContainsGlyph(codepoint);

    /// <summary>Whether bold has to be synthesized because the typeface found is lighter than asked.</summary>
    public bool NeedsEmbolden(int weight) => weight >= 600 && Typeface.FontWeight < weight - 150;
}

internal static class FontResolver
{
    private static readonly ConcurrentDictionary<(string Family, int Weight, int Width, SKFontStyleSlant Slant, string Path), FontFace> Faces = new();
    private static readonly ConcurrentDictionary<(string? Family, int Weight), FontFace> Primaries = new();
    private static readonly ConcurrentDictionary<(string? Family, int Weight, int Codepoint), FontFace?> Fallbacks = new();

    /// <summary>The typeface for the requested family and weight, or the system default when the family is missing.</summary>
    public static FontFace Primary(string? family, int weight) => Primaries.GetOrAdd((family, weight), key =>
    {
        var style = new SKFontStyle(key.Weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        var typeface = (key.Family is null ? null : SKFontManager.Default.MatchFamily(key.Family, style))
            ?? SKTypeface.FromFamilyName(null, style)
            ?? SKTypeface.Default;
        return Intern(typeface);
    });

    /// <summary>
    /// The face for the character at <paramref name="index"/>: punctuation, spaces and marks stay
    /// in the face of the character before when it has them; letters and digits use the primary
    /// face when it has them, otherwise a face the font manager finds for that character.
    /// </summary>
    public static FontFace ForCharacter(string text, int index, FontFace primary, FontFace? previous, ResolvedTextStyle style)
    {
        if (char.IsLowSurrogate(text[index]) && previous is not null)
        {
            return previous;
        }

        var rune = Rune.TryGetRuneAt(text, index, out var r) ? r : Rune.ReplacementChar;
        var category = Rune.GetUnicodeCategory(rune);
        bool invisible = category is UnicodeCategory.Format or UnicodeCategory.Control;
        bool neutral = !Rune.IsLetterOrDigit(rune);

        if (previous is not null && neutral && (invisible || previous.Has(rune.Value)))
        {
            return previous;
        }

        if (invisible || primary.Has(rune.Value))
        {
            return primary;
        }

        return Fallbacks.GetOrAdd((style.Family, style.Weight, rune.Value), key =>
        {
            string[]? languages = key.Codepoint is >= 0x0600 and <= 0x08FF or >= 0xFB50 and <= 0xFEFF ? ["ar"] : null;
            var typeface = SKFontManager.Default.MatchCharacter(
                key.Family,
                key.Weight,
                (int)SKFontStyleWidth.Normal,
                SKFontStyleSlant.Upright,
                languages,
                key.Codepoint);
            return typeface is null ? null : Intern(typeface);
        }) ?? primary;
    }

    private static FontFace Intern(SKTypeface typeface)
    {
        // Matching returns a new SKTypeface object each time; keep one FontFace per actual font.
        string path;
        using (var stream = typeface.OpenStream(out int index))
        {
            path = $"{typeface.FamilyName}#{index}#{stream?.Length ?? 0}";
        }

        var key = (typeface.FamilyName, typeface.FontWeight, typeface.FontWidth, typeface.FontSlant, path);
        return Faces.GetOrAdd(key, _ => new FontFace(typeface));
    }
}
