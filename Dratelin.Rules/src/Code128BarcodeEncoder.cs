namespace Dratelin.Rules;

/// <summary>
/// Code 128 in code set B only: printable ASCII 0x20–0x7E, one symbol per character, with no
/// set switching. Receipt and label values are already reduced to that range, and a single code
/// set keeps the printed modules and the read-back scan simple to reason about.
/// </summary>
public static class Code128BarcodeEncoder
{
    private const int StartCodeB = 104;
    private const int StopSymbol = 106;
    private const int ChecksumModulus = 103;
    private const int SymbolModules = 11;
    private const int StopModules = 13;
    private const int SymbolElements = 6;
    private const int FirstPrintableChar = 0x20;
    private const int LastPrintableChar = 0x7E;

    /// <summary>
    /// Bar/space widths of symbol values 0–106, bar first, as in the Code 128 standard table.
    /// Every symbol spans 11 modules; the stop (106) has a seventh element, a final 2-module bar,
    /// for 13 modules.
    /// </summary>
    private static readonly int[] SymbolWidthPatterns =
    [
        212222, 222122, 222221, 121223, 121322, 131222, 122213, 122312, 132212, 221213, // 0-9
        221312, 231212, 112232, 122132, 122231, 113222, 123122, 123221, 223211, 221132, // 10-19
        221231, 213212, 223112, 312131, 311222, 321122, 321221, 312212, 322112, 322211, // 20-29
        212123, 212321, 232121, 111323, 131123, 131321, 112313, 132113, 132311, 211313, // 30-39
        231113, 231311, 112133, 112331, 132131, 113123, 113321, 133121, 313121, 211331, // 40-49
        231131, 213113, 213311, 213131, 311123, 311321, 331121, 312113, 312311, 332111, // 50-59
        314111, 221411, 431111, 111224, 111422, 121124, 121421, 141122, 141221, 112214, // 60-69
        112412, 122114, 122411, 142112, 142211, 241211, 221114, 413111, 241112, 134111, // 70-79
        111242, 121142, 121241, 114212, 124112, 124211, 411212, 421112, 421211, 212141, // 80-89
        214121, 412121, 111143, 111341, 131141, 114113, 114311, 411113, 411311, 113141, // 90-99
        114131, 311141, 411131, 211412, 211214, 211232, 2331112,                         // 100-106
    ];

    /// <summary>
    /// The stop's first six elements; a scan that meets them stops reading data symbols and only
    /// checks the trailing bar.
    /// </summary>
    private const int StopSymbolFirstSixElements = 233111;

    private static readonly Dictionary<int, int> SymbolValueByPattern = BuildSymbolValueLookup();

    /// <summary>
    /// Returns one entry per module, true for a bar, with <paramref name="quietZone"/> light
    /// modules on both sides: start B, one symbol per character, the modulo-103 check symbol,
    /// then the stop including its final 2-module bar.
    /// </summary>
    /// <exception cref="ArgumentException">The value is empty or holds a character outside 0x20–0x7E.</exception>
    public static bool[] EncodeCode128B(string value, int quietZone)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);
        ArgumentOutOfRangeException.ThrowIfNegative(quietZone);

        var symbols = new int[value.Length + 3];
        symbols[0] = StartCodeB;
        // The start symbol counts once and each data symbol by its 1-based position; the sum is
        // reduced as it goes so long values cannot overflow.
        var checksum = StartCodeB;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch < FirstPrintableChar || ch > LastPrintableChar)
            {
                throw new ArgumentException(
                    $"Code 128 B accepts only printable ASCII; character U+{(int)ch:X4} at index {i} cannot be encoded.",
                    nameof(value));
            }

            symbols[i + 1] = ch - FirstPrintableChar;
            checksum = (checksum + ((i + 1) * symbols[i + 1])) % ChecksumModulus;
        }

        symbols[^2] = checksum;
        symbols[^1] = StopSymbol;

        // Start, data and check symbols take 11 modules each; the stop takes 13.
        var modules = new bool[(2 * quietZone) + (SymbolModules * (symbols.Length - 1)) + StopModules];
        var position = quietZone;
        foreach (var symbol in symbols)
        {
            var pattern = SymbolWidthPatterns[symbol].ToString(System.Globalization.CultureInfo.InvariantCulture);
            for (var element = 0; element < pattern.Length; element++)
            {
                var width = pattern[element] - '0';
                // Even elements are bars and odd ones spaces, starting with a bar.
                var isBar = (element % 2) == 0;
                for (var k = 0; k < width; k++)
                {
                    modules[position++] = isBar;
                }
            }
        }

        return modules;
    }

    /// <summary>
    /// Renders the barcode as a pure black-and-white PNG: each module <paramref name="moduleWidthPx"/>
    /// pixels wide, bars <paramref name="barHeightPx"/> tall, and <paramref name="marginPx"/> white
    /// pixels on every side in addition to the quiet zone.
    /// </summary>
    public static byte[] RenderPng1BitSharp(string value, int barHeightPx, int moduleWidthPx, int quietZoneModules, int marginPx)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(barHeightPx, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(moduleWidthPx, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(marginPx);

        var modules = EncodeCode128B(value, quietZoneModules);
        // The margin is given in pixels rather than modules, so the grid is built at pixel
        // resolution and written unscaled.
        var grid = new bool[barHeightPx + (2 * marginPx), (modules.Length * moduleWidthPx) + (2 * marginPx)];
        for (var moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
        {
            if (!modules[moduleIndex])
            {
                continue;
            }

            var left = marginPx + (moduleIndex * moduleWidthPx);
            for (var row = marginPx; row < marginPx + barHeightPx; row++)
            {
                for (var col = left; col < left + moduleWidthPx; col++)
                {
                    grid[row, col] = true;
                }
            }
        }

        return MonochromePngBuilder.EncodeBooleanGridToGrayPng(grid, 1, 1);
    }

    /// <summary>
    /// Reads back a Code 128 B barcode drawn into a [row, column] grid, as the print paths do to
    /// report what was really printed. Rows are tried top to bottom; in each, bar and space runs
    /// are measured, the start B symbol fixes the module width (any whole number of dots), and
    /// symbols are decoded up to the stop. A value is returned only when the check symbol matches,
    /// so text or QR rows that happen to resemble bars are not mistaken for a barcode.
    /// </summary>
    public static bool TryScanGridForCode128(bool[,] darkGrid, out string? decodedValue)
    {
        ArgumentNullException.ThrowIfNull(darkGrid);

        var rows = darkGrid.GetLength(0);
        var columns = darkGrid.GetLength(1);
        var runWidths = new List<int>(columns);
        for (var row = 0; row < rows; row++)
        {
            // Runs alternate colour; firstRunIsDark tells which colour run 0 has.
            runWidths.Clear();
            var firstRunIsDark = columns > 0 && darkGrid[row, 0];
            var current = firstRunIsDark;
            var width = 0;
            for (var col = 0; col < columns; col++)
            {
                if (darkGrid[row, col] == current)
                {
                    width++;
                    continue;
                }

                runWidths.Add(width);
                current = !current;
                width = 1;
            }

            if (width > 0)
            {
                runWidths.Add(width);
            }

            for (var runIndex = firstRunIsDark ? 0 : 1; runIndex < runWidths.Count; runIndex += 2)
            {
                if (TryDecodeFromBar(runWidths, runIndex, out decodedValue))
                {
                    return true;
                }
            }
        }

        decodedValue = null;
        return false;
    }

    private static bool TryDecodeFromBar(List<int> runWidths, int startRun, out string? decodedValue)
    {
        decodedValue = null;
        if (!TryClassifySymbol(runWidths, startRun, out var startPattern, out var startSum)
            || startPattern != SymbolWidthPatterns[StartCodeB])
        {
            return false;
        }

        var values = new List<int>();
        var run = startRun + SymbolElements;
        while (true)
        {
            if (!TryClassifySymbol(runWidths, run, out var pattern, out var sum))
            {
                return false;
            }

            // Every symbol must be drawn at the start symbol's module width (within a quarter), so
            // a match that wanders into unrelated dots is abandoned.
            if (Math.Abs(sum - startSum) * 4 > startSum)
            {
                return false;
            }

            if (pattern == StopSymbolFirstSixElements)
            {
                var trailingBarRun = run + SymbolElements;
                if (trailingBarRun >= runWidths.Count
                    || (int)Math.Round(runWidths[trailingBarRun] * (double)SymbolModules / sum, MidpointRounding.AwayFromZero) != 2)
                {
                    return false;
                }

                break;
            }

            if (!SymbolValueByPattern.TryGetValue(pattern, out var value))
            {
                return false;
            }

            values.Add(value);
            run += SymbolElements;
        }

        // At least one data symbol plus the check symbol.
        if (values.Count < 2)
        {
            return false;
        }

        var checksum = StartCodeB;
        for (var i = 0; i < values.Count - 1; i++)
        {
            // Only symbols the encoder emits for printable ASCII are accepted as data.
            if (values[i] > LastPrintableChar - FirstPrintableChar)
            {
                return false;
            }

            checksum = (checksum + ((i + 1) * values[i])) % ChecksumModulus;
        }

        if (checksum != values[^1])
        {
            return false;
        }

        var chars = new char[values.Count - 1];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = (char)(values[i] + FirstPrintableChar);
        }

        decodedValue = new string(chars);
        return true;
    }

    /// <summary>
    /// Turns six runs into their module widths by dividing by the symbol's own width / 11, which
    /// absorbs any whole-dot scaling; fails unless every element is 1–4 modules and they add up
    /// to 11.
    /// </summary>
    private static bool TryClassifySymbol(List<int> runWidths, int firstRun, out int pattern, out int sum)
    {
        pattern = 0;
        sum = 0;
        if (firstRun + SymbolElements > runWidths.Count)
        {
            return false;
        }

        for (var i = 0; i < SymbolElements; i++)
        {
            sum += runWidths[firstRun + i];
        }

        var moduleTotal = 0;
        for (var i = 0; i < SymbolElements; i++)
        {
            var modules = (int)Math.Round(runWidths[firstRun + i] * (double)SymbolModules / sum, MidpointRounding.AwayFromZero);
            if (modules < 1 || modules > 4)
            {
                return false;
            }

            moduleTotal += modules;
            pattern = (pattern * 10) + modules;
        }

        return moduleTotal == SymbolModules;
    }

    private static Dictionary<int, int> BuildSymbolValueLookup()
    {
        // The stop is left out: it has seven elements and is recognised by its first six instead.
        var lookup = new Dictionary<int, int>(StopSymbol);
        for (var value = 0; value < StopSymbol; value++)
        {
            lookup.Add(SymbolWidthPatterns[value], value);
        }

        return lookup;
    }
}
