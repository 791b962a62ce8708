// Stand-in for QuestPDF written for this project: it lays out and draws documents with SkiaSharp.
// A small bidirectional-text resolver: it gives every UTF-16 unit of a paragraph an embedding
// level (even = left to right, odd = right to left) and orders level runs visually.

using System.Globalization;
using System.Text;

namespace QuestPDF.Layout;

internal static class Bidi
{
    private enum Kind : byte
    {
        Left,       // Latin and other left-to-right letters
        Right,      // Arabic, Hebrew and other right-to-left letters
        Digit,      // decimal digits, and number signs next to them
        Neutral,    // spaces, punctuation, symbols
        Mark,       // combining marks: take the kind of the character before
        NumberInRightToLeft, // digits inside right-to-left text of a left-to-right paragraph
    }

    /// <summary>
    /// Levels for a paragraph. Rules: Arabic letters are right to left; Latin letters and digits
    /// are left to right; signs such as + - # % and currency symbols next to a digit belong to the
    /// number; neutrals between two runs of the same direction take that direction and otherwise
    /// the paragraph's. In a left-to-right paragraph, numbers that follow Arabic text stay inside
    /// that right-to-left run (as the Unicode algorithm does), so the Arabic words keep their order.
    /// </summary>
    public static byte[] ResolveLevels(string text, bool rightToLeft)
    {
        int n = text.Length;
        var kinds = new Kind[n];
        for (int i = 0; i < n; i++)
        {
            if (char.IsLowSurrogate(text[i]) && i > 0 && char.IsHighSurrogate(text[i - 1]))
            {
                kinds[i] = kinds[i - 1];
                continue;
            }

            var rune = Rune.TryGetRuneAt(text, i, out var r) ? r : Rune.ReplacementChar;
            kinds[i] = Classify(rune);
        }

        // Combining marks follow the character they sit on.
        var paragraphKind = rightToLeft ? Kind.Right : Kind.Left;
        for (int i = 0; i < n; i++)
        {
            if (kinds[i] == Kind.Mark)
            {
                kinds[i] = i > 0 ? kinds[i - 1] : paragraphKind;
            }
        }

        // Number signs touching a number join it (left then right, so "+966" and "50%" both hold).
        for (int i = 0; i < n; i++)
        {
            if (kinds[i] == Kind.Digit)
            {
                for (int j = i - 1; j >= 0 && kinds[j] == Kind.Neutral && IsNumberSign(text[j]); j--)
                {
                    kinds[j] = Kind.Digit;
                }

                for (int j = i + 1; j < n && kinds[j] == Kind.Neutral && IsNumberSign(text[j]); j++)
                {
                    kinds[j] = Kind.Digit;
                }
            }
        }

        // A single separator between two digits (1,234.50  10:30  12/04) belongs to the number.
        for (int i = 1; i + 1 < n; i++)
        {
            if (kinds[i] == Kind.Neutral && IsNumberSeparator(text[i]) && kinds[i - 1] == Kind.Digit && kinds[i + 1] == Kind.Digit)
            {
                kinds[i] = Kind.Digit;
            }
        }

        // Digits read left to right. In a left-to-right paragraph a number after Arabic letters
        // stays inside the Arabic run.
        var lastLetter = paragraphKind;
        for (int i = 0; i < n; i++)
        {
            switch (kinds[i])
            {
                case Kind.Left:
                case Kind.Right:
                    lastLetter = kinds[i];
                    break;
                case Kind.Digit:
                    kinds[i] = !rightToLeft && lastLetter == Kind.Right ? Kind.NumberInRightToLeft : Kind.Left;
                    break;
            }
        }

        // Neutrals take the direction on both sides when it agrees, otherwise the paragraph's.
        for (int i = 0; i < n;)
        {
            if (kinds[i] != Kind.Neutral)
            {
                i++;
                continue;
            }

            int end = i;
            while (end < n && kinds[end] == Kind.Neutral)
            {
                end++;
            }

            var before = i > 0 ? Direction(kinds[i - 1]) : paragraphKind;
            var after = end < n ? Direction(kinds[end]) : paragraphKind;
            var resolved = before == after ? before : paragraphKind;
            for (int k = i; k < end; k++)
            {
                kinds[k] = resolved;
            }

            i = end;
        }

        var levels = new byte[n];
        for (int i = 0; i < n; i++)
        {
            levels[i] = (rightToLeft, kinds[i]) switch
            {
                (false, Kind.Left) => 0,
                (false, Kind.Right) => 1,
                (false, _) => 2,
                (true, Kind.Right) => 1,
                (true, _) => 2,
            };
        }

        return levels;
    }

    /// <summary>
    /// Visual order of runs given in logical order: from the highest level down to the lowest odd
    /// level, every maximal sequence of runs at that level or above is reversed.
    /// </summary>
    public static List<T> OrderVisually<T>(IReadOnlyList<T> runs, Func<T, byte> level)
    {
        var order = runs.ToList();
        if (order.Count < 2)
        {
            return order;
        }

        byte highest = order.Max(level);
        byte lowestOdd = order.Select(level).Where(l => l % 2 == 1).DefaultIfEmpty((byte)255).Min();
        if (lowestOdd == 255)
        {
            return order;
        }

        for (int current = highest; current >= lowestOdd; current--)
        {
            for (int i = 0; i < order.Count;)
            {
                if (level(order[i]) < current)
                {
                    i++;
                    continue;
                }

                int end = i;
                while (end < order.Count && level(order[end]) >= current)
                {
                    end++;
                }

                order.Reverse(i, end - i);
                i = end;
            }
        }

        return order;
    }

    private static Kind Direction(Kind kind) => kind == Kind.Left ? Kind.Left : Kind.Right;

    private static bool IsNumberSeparator(char c) => c is '.' or ',' or ':' or '/' or '\u00A0' or '\u066B' or '\u066C' or '\u060C';

    private static bool IsNumberSign(char c) =>
        c is '+' or '-' or '\u2212' or '#' or '%' or '\u2030' or '\u066A' or '\u00B0' or '$'
        || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.CurrencySymbol;

    private static Kind Classify(Rune rune)
    {
        int cp = rune.Value;
        switch (cp)
        {
            case 0x200E: return Kind.Left;   // left-to-right mark
            case 0x200F: return Kind.Right;  // right-to-left mark
            case 0x061C: return Kind.Right;  // Arabic letter mark
        }

        var category = Rune.GetUnicodeCategory(rune);
        if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
        {
            return Kind.Mark;
        }

        if (category == UnicodeCategory.DecimalDigitNumber)
        {
            return Kind.Digit;
        }

        if (IsRightToLeftScript(cp))
        {
            // Arabic punctuation such as the Arabic comma and separators stays neutral.
            return category is UnicodeCategory.OtherLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.LetterNumber
                || cp is 0x061B or 0x061F or 0x06D4
                ? Kind.Right
                : Kind.Neutral;
        }

        if (Rune.IsLetter(rune) || category == UnicodeCategory.SpacingCombiningMark)
        {
            return Kind.Left;
        }

        return Kind.Neutral;
    }

    private static bool IsRightToLeftScript(int cp) =>
        cp is >= 0x0590 and <= 0x08FF
            or >= 0xFB1D and <= 0xFDFF
            or >= 0xFE70 and <= 0xFEFF
            or >= 0x10800 and <= 0x10FFF
            or >= 0x1E800 and <= 0x1EFFF;
}
