// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.
// Text layout: bidi levels, font runs, HarfBuzz shaping, greedy word wrapping, visual run order,
// and drawing the shaped glyphs as positioned text blobs (which keep their Unicode text, so PDF
// text stays extractable).

using System.Text;
using SkiaSharp;

namespace QuestPDF.Layout;

internal readonly record struct ShapedGlyph(ushort Glyph, int Cluster, float Advance, float OffsetX, float OffsetY);

/// <summary>Glyphs of one font and direction, in visual (left to right) order, positioned from the line start.</summary>
internal sealed record GlyphRun(
    FontFace Face,
    float Size,
    bool Embolden,
    ushort[] Glyphs,
    SKPoint[] Positions,
    string Text,
    uint[] Utf8Clusters);

internal sealed record TextLine(IReadOnlyList<GlyphRun> Runs, float Width, float Ascent, float Descent, float Leading)
{
    public float Height => Ascent + Descent + Leading;
}

internal sealed record TextLayout(IReadOnlyList<TextLine> Lines, float Width, float Height, SKColor Color);

internal static class TextEngine
{
    private const float Epsilon = 0.01f;

    private sealed record Segment(int Start, int End, byte Level, FontFace Face, ShapedGlyph[] Glyphs);

    private sealed record Piece(int Start, int End, Segment Segment);

    public static TextLayout LayOut(string text, ResolvedTextStyle style, bool rightToLeft, float maxWidth)
    {
        var primary = FontResolver.Primary(style.Family, style.Weight);
        var lines = new List<TextLine>();
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
        foreach (string paragraph in normalized.Split('\n'))
        {
            lines.AddRange(LayOutParagraph(paragraph, style, primary, rightToLeft, Math.Max(0, maxWidth)));
        }

        float width = lines.Count == 0 ? 0 : lines.Max(l => l.Width);
        float height = lines.Sum(l => l.Height);
        return new TextLayout(lines, width, height, style.Color);
    }

    public static void DrawLine(SKCanvas canvas, TextLine line, float x, float baseline, SKColor color)
    {
        using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        foreach (var run in line.Runs)
        {
            if (run.Glyphs.Length == 0)
            {
                continue;
            }

            using var font = new SKFont(run.Face.Typeface, run.Size)
            {
                Embolden = run.Embolden,
                Subpixel = true,
                LinearMetrics = true,
                Edging = SKFontEdging.Antialias,
                Hinting = SKFontHinting.None,
            };
            byte[] utf8 = Encoding.UTF8.GetBytes(run.Text);
            using var builder = new SKTextBlobBuilder();
            var buffer = builder.AllocatePositionedTextRun(font, run.Glyphs.Length, utf8.Length, null);
            buffer.SetGlyphs(run.Glyphs);
            var positions = new SKPoint[run.Positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = new SKPoint(x + run.Positions[i].X, baseline + run.Positions[i].Y);
            }

            buffer.SetPositions(positions);
            buffer.SetText(utf8);
            buffer.SetClusters(run.Utf8Clusters);
            using var blob = builder.Build();
            if (blob is not null)
            {
                canvas.DrawText(blob, 0, 0, paint);
            }
        }
    }

    private static IEnumerable<TextLine> LayOutParagraph(
        string paragraph,
        ResolvedTextStyle style,
        FontFace primary,
        bool rightToLeft,
        float maxWidth)
    {
        int n = paragraph.Length;
        if (n == 0)
        {
            yield return EmptyLine(primary, style.Size);
            yield break;
        }

        byte[] levels = Bidi.ResolveLevels(paragraph, rightToLeft);
        var faces = new FontFace[n];
        for (int i = 0; i < n; i++)
        {
            faces[i] = FontResolver.ForCharacter(paragraph, i, primary, i > 0 ? faces[i - 1] : null, style);
        }

        var segments = new List<Segment>();
        var advances = new float[n];
        for (int start = 0; start < n;)
        {
            int end = start + 1;
            while (end < n && levels[end] == levels[start] && faces[end] == faces[start])
            {
                end++;
            }

            var glyphs = Shape(faces[start], paragraph, start, end - start, levels[start] % 2 == 1, style.Size);
            foreach (var glyph in glyphs)
            {
                if (glyph.Cluster >= 0 && glyph.Cluster < n)
                {
                    advances[glyph.Cluster] += glyph.Advance;
                }
            }

            segments.Add(new Segment(start, end, levels[start], faces[start], glyphs));
            start = end;
        }

        foreach (var (lineStart, lineEnd) in BreakLines(paragraph, advances, maxWidth))
        {
            int end = lineEnd;
            while (end > lineStart && IsBreakingSpace(paragraph[end - 1]))
            {
                end--;
            }

            yield return BuildLine(paragraph, segments, lineStart, end, primary, style);
        }
    }

    /// <summary>Greedy wrapping at spaces; a word wider than the line is cut between characters.</summary>
    private static List<(int Start, int End)> BreakLines(string text, float[] advances, float maxWidth)
    {
        var ranges = new List<(int, int)>();
        int n = text.Length;
        int lineStart = 0;
        int lineEnd = 0;
        float lineWidth = 0;
        bool lineHasWord = false;
        int i = 0;
        while (i < n)
        {
            int spaceStart = i;
            while (i < n && IsBreakingSpace(text[i]))
            {
                i++;
            }

            float spaceWidth = Sum(advances, spaceStart, i);
            int wordStart = i;
            while (i < n && !IsBreakingSpace(text[i]))
            {
                i++;
            }

            if (wordStart == i)
            {
                break;
            }

            float wordWidth = Sum(advances, wordStart, i);
            if (lineHasWord && lineWidth + spaceWidth + wordWidth > maxWidth + Epsilon)
            {
                ranges.Add((lineStart, lineEnd));
                lineStart = wordStart;
                lineWidth = 0;
                spaceWidth = 0;
                lineHasWord = false;
            }

            if (!lineHasWord && lineWidth + spaceWidth + wordWidth > maxWidth + Epsilon)
            {
                float accumulated = lineWidth + spaceWidth;
                int pieceStart = wordStart;
                for (int k = wordStart; k < i; k++)
                {
                    bool canCut = k > pieceStart && advances[k] > 0 && !char.IsLowSurrogate(text[k]);
                    if (canCut && accumulated + advances[k] > maxWidth + Epsilon)
                    {
                        ranges.Add((lineStart, k));
                        lineStart = k;
                        pieceStart = k;
                        accumulated = 0;
                    }

                    accumulated += advances[k];
                }

                lineWidth = accumulated;
            }
            else
            {
                lineWidth += spaceWidth + wordWidth;
            }

            lineEnd = i;
            lineHasWord = true;
        }

        if (lineHasWord || ranges.Count == 0)
        {
            ranges.Add((lineStart, lineHasWord ? lineEnd : lineStart));
        }

        return ranges;
    }

    private static TextLine BuildLine(string text, List<Segment> segments, int start, int end, FontFace primary, ResolvedTextStyle style)
    {
        var pieces = new List<Piece>();
        foreach (var segment in segments)
        {
            int pieceStart = Math.Max(start, segment.Start);
            int pieceEnd = Math.Min(end, segment.End);
            if (pieceStart < pieceEnd)
            {
                pieces.Add(new Piece(pieceStart, pieceEnd, segment));
            }
        }

        float ascent = primary.Ascent * style.Size;
        float descent = primary.Descent * style.Size;
        float leading = primary.Leading * style.Size;
        var runs = new List<GlyphRun>();
        float pen = 0;
        foreach (var piece in Bidi.OrderVisually(pieces, p => p.Segment.Level))
        {
            var face = piece.Segment.Face;
            ascent = Math.Max(ascent, face.Ascent * style.Size);
            descent = Math.Max(descent, face.Descent * style.Size);
            leading = Math.Max(leading, face.Leading * style.Size);

            string runText = text[piece.Start..piece.End];
            var utf8Offsets = new int[runText.Length + 1];
            for (int k = 0; k < runText.Length;)
            {
                int units = char.IsHighSurrogate(runText[k]) && k + 1 < runText.Length && char.IsLowSurrogate(runText[k + 1]) ? 2 : 1;
                int bytes = Encoding.UTF8.GetByteCount(runText.AsSpan(k, units));
                for (int u = 1; u <= units; u++)
                {
                    utf8Offsets[k + u] = utf8Offsets[k] + bytes;
                }

                k += units;
            }

            var glyphs = new List<ushort>();
            var positions = new List<SKPoint>();
            var clusters = new List<uint>();
            foreach (var glyph in piece.Segment.Glyphs)
            {
                if (glyph.Cluster < piece.Start || glyph.Cluster >= piece.End)
                {
                    continue;
                }

                glyphs.Add(glyph.Glyph);
                positions.Add(new SKPoint(pen + glyph.OffsetX, -glyph.OffsetY));
                clusters.Add((uint)utf8Offsets[glyph.Cluster - piece.Start]);
                pen += glyph.Advance;
            }

            runs.Add(new GlyphRun(face, style.Size, face.NeedsEmbolden(style.Weight), [.. glyphs], [.. positions], runText, [.. clusters]));
        }

        return new TextLine(runs, pen, ascent, descent, leading);
    }

    private static TextLine EmptyLine(FontFace primary, float size) =>
        new([], 0, primary.Ascent * size, primary.Descent * size, primary.Leading * size);

    private static ShapedGlyph[] Shape(FontFace face, string text, int start, int length, bool rightToLeft, float size)
    {
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(text, start, length);
        buffer.Direction = rightToLeft ? HarfBuzzSharp.Direction.RightToLeft : HarfBuzzSharp.Direction.LeftToRight;
        buffer.GuessSegmentProperties();
        lock (face.Gate)
        {
            face.Shaper.Shape(buffer);
        }

        var infos = buffer.GlyphInfos;
        var positions = buffer.GlyphPositions;
        float scale = size / face.UnitsPerEm;
        var result = new ShapedGlyph[infos.Length];
        for (int i = 0; i < infos.Length; i++)
        {
            result[i] = new ShapedGlyph(
                (ushort)infos[i].Codepoint,
                (int)infos[i].Cluster,
                positions[i].XAdvance * scale,
                positions[i].XOffset * scale,
                positions[i].YOffset * scale);
        }

        return result;
    }

    private static float Sum(float[] values, int start, int end)
    {
        float sum = 0;
        for (int i = start; i < end; i++)
        {
            sum += values[i];
        }

        return sum;
    }

    private static bool IsBreakingSpace(char c) => c is ' ' or '\u1680' or (>= '\u2000' and <= '\u200A' and not '\u2007') or '\u205F' or '\u3000';
}
