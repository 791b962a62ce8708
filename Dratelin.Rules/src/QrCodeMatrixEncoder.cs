/*
 * Turns a text payload into a QR symbol as a grid of dark/light modules, and optionally into PNG
 * bytes. The payload is UTF-8 encoded, the smallest Level M version (1–24) whose byte capacity
 * fits is chosen, and the bits are framed with mode, length, terminator and pad codewords. The
 * data is split into blocks, Reed-Solomon parity is appended and interleaved, and everything is
 * laid onto a matrix in a fixed order: finder, timing and alignment patterns first, then reserved
 * format and version areas, then the zigzag data fill. Mask 0 is applied only to non-function
 * modules before the format bits are written, and a quiet-zone border is added last. A parallel
 * isFunction grid records every fixed module so that data placement and masking skip them.
 */
using System.Text;

namespace Dratelin.Rules;

/// <summary>
/// V1 static QR encoder: byte mode, Error Correction Level Medium (~15% Reed-Solomon),
/// Versions 1–24, mask 0. Focus: verification URLs only.
/// </summary>
public static class QrCodeMatrixEncoder
{
    /// <summary>
    /// Border width in modules around the symbol; EncodeByteModeLevelM rejects any smaller value.
    /// </summary>
    public const int DefaultQuietZoneModules = 4;

    /// <summary>
    /// Maximum UTF-8 payload bytes accepted for byte-mode Version 24 + Level M (<c>911</c>).
    /// </summary>
    public const int MaxByteModeLevelMCapacityBytes = 911;

    /// <summary>
    /// One row of the Level M version table; DataCodewords and MaxBytePayload are derived in
    /// BuildVersionSpecsM rather than listed.
    /// </summary>
    private sealed record QrVersionSpecM(
        int Version,
        int TotalCodewords,
        int EcPerBlock,
        int TotalBlocks,
        int DataCodewords,
        int MaxBytePayload,
        int[] AlignmentCenters);

    /// <summary>
    /// Build the version table sorted ascending by version (1..24) for byte mode + Level M.
    /// </summary>
    private static QrVersionSpecM[] BuildVersionSpecsM()
    {
        // totalCodewords, ecPerBlock, totalBlocks, alignment centers — QR Code Model 2 — Level M — Versions 1–24
        var raw = new (int totalCodewords, int ecPerBlock, int totalBlocks, int[] alignCenters)[]
        {
            (26, 10, 1, Array.Empty<int>()),
            (44, 16, 1, new[] { 6, 18 }),
            (70, 26, 1, new[] { 6, 22 }),
            (100, 18, 2, new[] { 6, 26 }),
            (134, 24, 2, new[] { 6, 30 }),
            (172, 16, 4, new[] { 6, 34 }),
            (196, 18, 4, new[] { 6, 22, 38 }),
            (242, 22, 4, new[] { 6, 24, 42 }),
            (292, 22, 5, new[] { 6, 26, 46 }),
            (346, 26, 5, new[] { 6, 28, 50 }),
            (404, 30, 5, new[] { 6, 30, 54 }),
            (466, 22, 8, new[] { 6, 32, 58 }),
            (532, 22, 9, new[] { 6, 34, 62 }),
            (581, 24, 9, new[] { 6, 26, 46, 66 }),
            (655, 24, 10, new[] { 6, 26, 48, 70 }),
            (733, 28, 10, new[] { 6, 26, 50, 74 }),
            (815, 28, 11, new[] { 6, 30, 54, 78 }),
            (901, 26, 13, new[] { 6, 30, 56, 82 }),
            (991, 26, 14, new[] { 6, 30, 58, 86 }),
            (1085, 26, 16, new[] { 6, 34, 62, 90 }),
            (1156, 26, 17, new[] { 6, 28, 50, 72, 94 }),
            (1258, 28, 17, new[] { 6, 26, 50, 74, 98 }),
            (1364, 28, 18, new[] { 6, 30, 54, 78, 102 }),
            (1474, 28, 20, new[] { 6, 28, 54, 80, 106 }),
        };

        // Derives each version's data capacity. For version 1: 26 − 10×1 = 16 data codewords, and
        // the 4-bit mode plus 8-bit count take (4+8+7)/8 = 2 codewords, leaving 14 payload bytes.
        // For version 24: 1474 − 28×20 = 914, and with a 16-bit count 914 − 3 = 911, which matches
        // MaxByteModeLevelMCapacityBytes.
        var specs = new QrVersionSpecM[raw.Length];
        for (var i = 0; i < raw.Length; i++)
        {
            var version = i + 1;
            var (tc, ecPer, tb, ac) = raw[i];
            var dc = tc - (ecPer * tb);
            // The character-count field widens from 8 to 16 bits from version 10 on;
            // BuildDataCodewords uses the same rule, so the two must change together.
            var countIn = version <= 9 ? 8 : 16;
            // 4-bit mode + char count header, rounded up to whole codewords.
            var maxPayload = dc - ((4 + countIn + 7) / 8);
            specs[i] = new QrVersionSpecM(version, tc, ecPer, tb, dc, maxPayload, ac);
        }

        return specs;
    }

    /// <summary>
    /// Built once when the type initializes. Ascending version order lets FirstOrDefault in
    /// EncodeByteModeLevelM pick the smallest version that fits.
    /// </summary>
    private static readonly QrVersionSpecM[] VersionSpecsM = BuildVersionSpecsM();

    /// <summary>
    /// Encode <paramref name="payload"/> as Unicode UTF-8 in byte mode. Throws when the UTF-8 length
    /// exceeds <see cref="MaxByteModeLevelMCapacityBytes"/>.
    /// </summary>
    public static bool[,] EncodeByteModeLevelM(string payload, int quietZoneModules = DefaultQuietZoneModules)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        if (quietZoneModules < DefaultQuietZoneModules)
        {
            throw new ArgumentOutOfRangeException(nameof(quietZoneModules), "QR quiet zone must be at least 4 modules.");
        }

        // The payload is trimmed before encoding, so leading and trailing whitespace never reaches
        // the symbol, and the capacity check counts the trimmed UTF-8 bytes.
        var utf8Bytes = Encoding.UTF8.GetBytes(payload.Trim());
        var spec = VersionSpecsM.FirstOrDefault(v => utf8Bytes.Length <= v.MaxBytePayload);
        if (spec is null)
        {
            throw new ArgumentOutOfRangeException(
                nameof(payload),
                $"QR payload ({utf8Bytes.Length} bytes) exceeds Version 24-M byte capacity ({MaxByteModeLevelMCapacityBytes} UTF-8 bytes).");
        }

        var dataCodewords = BuildDataCodewords(utf8Bytes, spec.Version, spec.DataCodewords);
        var codewords = InterleaveWithEcc(dataCodewords, spec.TotalBlocks, spec.EcPerBlock, spec.TotalCodewords);

        // A version-v symbol is 17 + 4v modules per side, so version 1 is 21×21 and version 24 is
        // 113×113.
        var size = 17 + (4 * spec.Version);
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];

        PlaceFinderPattern(modules, isFunction, 0, 0);
        PlaceFinderPattern(modules, isFunction, size - 7, 0);
        PlaceFinderPattern(modules, isFunction, 0, size - 7);

        // Timing patterns run along row 6 and column 6 between the finders, dark on even indices.
        // They are written before the alignment patterns, which may overwrite overlapping modules.
        for (var i = 8; i < size - 8; i++)
        {
            SetFunctionModule(modules, isFunction, 6, i, (i % 2) == 0);
            SetFunctionModule(modules, isFunction, i, 6, (i % 2) == 0);
        }

        var align = spec.AlignmentCenters;
        for (var ai = 0; ai < align.Length; ai++)
        {
            for (var aj = 0; aj < align.Length; aj++)
            {
                // Skips the three corner combinations of the center list that would sit on the
                // finder patterns. Version 1 has an empty list and gets no alignment patterns.
                if (ai == 0 && aj == 0 || ai == 0 && aj == align.Length - 1 || ai == align.Length - 1 && aj == 0)
                {
                    continue;
                }

                PlaceAlignmentPattern(modules, isFunction, align[ai], align[aj]);
            }
        }

        // Format areas are only reserved here with light modules so the data fill skips them;
        // their real bits are written after masking.
        ReserveFormatAreas(modules, isFunction, size, spec.Version);
        if (spec.Version >= 7)
        {
            WriteVersionInformation(modules, isFunction, size, spec.Version);
        }

        // Data is placed before masking, and format bits after it, so the mask never touches
        // function modules or format information.
        PlaceCodewordBits(modules, isFunction, codewords, size);
        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                // Mask 0 inverts data modules where row + column is even.
                if (!isFunction[r, c] && ((r + c) % 2) == 0)
                {
                    modules[r, c] = !modules[r, c];
                }
            }
        }

        WriteFormatBitsLevelMMask0(modules, isFunction, size);

        var withQuiet = size + (quietZoneModules * 2);
        var framed = new bool[withQuiet, withQuiet];
        for (var r = 0; r < size; r++)
        {
            for (var c = 0; c < size; c++)
            {
                // Copies the symbol into the center of a larger grid; the border stays false
                // (light).
                framed[r + quietZoneModules, c + quietZoneModules] = modules[r, c];
            }
        }

        return framed;
    }

    public static byte[] RenderPng1BitSharp(
        string payload,
        int moduleScalePx = 4,
        int quietZoneModules = DefaultQuietZoneModules)
    {
        // The scale applies to both axes, so each module becomes a moduleScalePx × moduleScalePx
        // square when the grid is handed to MonochromePngBuilder.
        ArgumentOutOfRangeException.ThrowIfLessThan(moduleScalePx, 1);
        var grid = EncodeByteModeLevelM(payload, quietZoneModules);
        return MonochromePngBuilder.EncodeBooleanGridToGrayPng(grid, moduleScalePx, moduleScalePx);
    }
    /// <summary>
    /// Builds the data bit stream: mode 0100, byte count, the payload bytes, then up to four zero
    /// terminator bits and zero padding to a byte boundary. Example: "abc" in version 1 gives 4 + 8
    /// + 24 = 36 bits, plus 4 terminator bits = 40 bits = 5 codewords, and codewords 5–15 are
    /// filled with alternating 0xEC, 0x11.
    /// </summary>
    private static byte[] BuildDataCodewords(byte[] utf8Bytes, int version, int capacityCodewords)
    {
        var bits = new List<bool>(capacityCodewords * 8);
        AppendBits(bits, 4, 4); // Byte mode
        AppendBits(bits, utf8Bytes.Length, version <= 9 ? 8 : 16);
        foreach (var b in utf8Bytes)
        {
            AppendBits(bits, b, 8);
        }

        var capacityBits = capacityCodewords * 8;
        // Math.Min shortens the terminator when the stream is already within 4 bits of capacity.
        // Because MaxBytePayload rounds the header up, capacity is never exceeded here.
        var termCount = Math.Min(4, capacityBits - bits.Count);
        AppendBits(bits, 0, termCount);
        while (bits.Count % 8 != 0)
        {
            bits.Add(false);
        }

        var codewords = new byte[capacityCodewords];
        var used = bits.Count / 8;
        for (var i = 0; i < used; i++)
        {
            byte v = 0;
            for (var k = 0; k < 8; k++)
            {
                v = (byte)((v << 1) | (bits[(i * 8) + k] ? 1 : 0));
            }

            codewords[i] = v;
        }

        // Filler codeword pattern.
        var pad = new byte[] { 0xEC, 0x11 };
        for (var i = used; i < capacityCodewords; i++)
        {
            codewords[i] = pad[((i - used) & 0x1)];
        }

        return codewords;
    }

    /// <summary>
    /// Splits data codewords into blocks, computes parity for each, and interleaves them. Example,
    /// version 13: 532 % 9 = 1 long block and 8 short ones; short blocks hold 532/9 − 22 = 37 data
    /// codewords and the long one 38, totaling 334. Short blocks come first in the data order.
    /// </summary>
    private static byte[] InterleaveWithEcc(
        byte[] data,
        int totalBlocks,
        int ecPerBlock,
        int totalCodewords)
    {
        var numLong = totalCodewords % totalBlocks;
        var numShort = totalBlocks - numLong;
        var shortDataLen = (totalCodewords / totalBlocks) - ecPerBlock;
        var longDataLen = shortDataLen + 1;

        var generatorCoeffs = BuildReedSolomonGenerator(ecPerBlock);
        var dataBlocks = new byte[totalBlocks][];
        var dataCursor = 0;
        for (var b = 0; b < totalBlocks; b++)
        {
            var dataLen = b < numShort ? shortDataLen : longDataLen;
            dataBlocks[b] = data.AsSpan(dataCursor, dataLen).ToArray();
            dataCursor += dataLen;
        }

        var eccBlocks = new byte[totalBlocks][];
        for (var b = 0; b < totalBlocks; b++)
        {
            eccBlocks[b] = ComputeReedSolomonRemainder(dataBlocks[b], generatorCoeffs, ecPerBlock);
        }

        var interleaved = new byte[totalCodewords];
        var writeCursor = 0;

        // Data is read column by column across all blocks. The extra column exists only in long
        // blocks, so the length check skips short blocks there. Parity rows follow, all of equal
        // length.
        var firstSegmentCount = numLong > 0 ? longDataLen : shortDataLen;
        for (var col = 0; col < firstSegmentCount; col++)
        {
            for (var b = 0; b < totalBlocks; b++)
            {
                if (col < dataBlocks[b].Length)
                {
                    interleaved[writeCursor++] = dataBlocks[b][col];
                }
            }
        }

        for (var row = 0; row < ecPerBlock; row++)
        {
            for (var b = 0; b < totalBlocks; b++)
            {
                interleaved[writeCursor++] = eccBlocks[b][row];
            }
        }

        return interleaved;
    }

    /// <summary>
    /// Builds the generator polynomial as the product of (x − 2^i) for i = 0..degree−1 in GF(256).
    /// Its leading coefficient of 1 is implied, so the array holds only the lower degree
    /// coefficients, highest first.
    /// </summary>
    private static byte[] BuildReedSolomonGenerator(int degree)
    {
        var coeff = new byte[degree];
        coeff[^1] = 1;

        byte root = 1;
        for (var i = 0; i < degree; i++)
        {
            for (var j = 0; j < degree; j++)
            {
                coeff[j] = Gf256Multiply(coeff[j], root);
                if (j + 1 < degree)
                {
                    coeff[j] ^= coeff[j + 1];
                }
            }

            root = Gf256Multiply(root, 0x02);
        }

        return coeff;
    }

    /// <summary>
    /// Polynomial long division of the data block by the generator, run as a shift register. Each
    /// byte XORs with the leading remainder term, the remainder shifts left, and the generator
    /// scaled by that factor is added.
    /// </summary>
    private static byte[] ComputeReedSolomonRemainder(byte[] data, byte[] generator, int degree)
    {
        var remainder = new byte[degree];
        foreach (var b in data)
        {
            var factor = (byte)(b ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, degree - 1);
            remainder[^1] = 0;
            for (var i = 0; i < degree; i++)
            {
                remainder[i] ^= Gf256Multiply(generator[i], factor);
            }
        }

        return remainder;
    }

    /// <summary>
    /// Shift-and-add multiplication in GF(256). The 0x1D feedback reduces by the field polynomial
    /// 0x11D whenever the top bit shifts out.
    /// </summary>
    private static byte Gf256Multiply(byte x, byte y)
    {
        byte z = 0;
        for (var i = 7; i >= 0; i--)
        {
            z = (byte)((z << 1) ^ ((z >> 7) * 0x1D));
            if (((y >> i) & 1) != 0)
            {
                z ^= x;
            }
        }

        return z;
    }

    /// <summary>Place a 7x7 finder pattern and its separator at the given top-left corner.</summary>
    private static void PlaceFinderPattern(bool[,] modules, bool[,] isFunction, int topRow, int leftCol)
    {
        // Covers the 9×9 area including the one-module separator ring and clips cells outside the
        // symbol, so the separator is only drawn on the inner sides. Modules at Chebyshev distance
        // 2 from the center form the light ring between the dark outer ring and the dark 3×3 core.
        var n = modules.GetLength(0);
        for (var dy = -1; dy <= 7; dy++)
        {
            for (var dx = -1; dx <= 7; dx++)
            {
                var rr = topRow + dy;
                var cc = leftCol + dx;
                if (rr < 0 || rr >= n || cc < 0 || cc >= n)
                {
                    continue;
                }

                var dark = dy is >= 0 and <= 6 && dx is >= 0 and <= 6 &&
                           !(Math.Max(Math.Abs(dx - 3), Math.Abs(dy - 3)) == 2);
                SetFunctionModule(modules, isFunction, rr, cc, dark);
            }
        }
    }

    /// <summary>Place a 5x5 alignment pattern centered at centerRow/centerCol (exclusive of separators).</summary>
    private static void PlaceAlignmentPattern(bool[,] modules, bool[,] isFunction, int centerRow, int centerCol)
    {
        for (var dy = -2; dy <= 2; dy++)
        {
            for (var dx = -2; dx <= 2; dx++)
            {
                // Only the ring at distance 1 is light, giving a dark center, a light ring and a
                // dark outer ring.
                var dark = !(Math.Max(Math.Abs(dx), Math.Abs(dy)) == 1);
                SetFunctionModule(modules, isFunction, centerRow + dy, centerCol + dx, dark);
            }
        }
    }

    private static void ReserveFormatAreas(bool[,] modules, bool[,] isFunction, int size, int version)
    {
        for (var i = 0; i <= 8; i++)
        {
            if (i == 6)
            {
                continue;
            }

            SetFunctionModule(modules, isFunction, 8, i, isDark: false);
            SetFunctionModule(modules, isFunction, i, 8, isDark: false);
        }

        for (var i = 0; i < 8; i++)
        {
            SetFunctionModule(modules, isFunction, 8, size - 1 - i, isDark: false);
        }

        for (var i = 0; i < 7; i++)
        {
            SetFunctionModule(modules, isFunction, size - 1 - i, 8, isDark: false);
        }

        // Dark module (always dark)
        SetFunctionModule(modules, isFunction, (4 * version) + 9, 8, isDark: true);
    }

    /// <summary>
    /// Computes the 12-bit BCH remainder of the 6-bit version with generator 0x1F25, then writes
    /// the 18-bit word as a 6×3 block near the bottom-left and its transpose near the top-right.
    /// </summary>
    private static void WriteVersionInformation(bool[,] modules, bool[,] isFunction, int size, int version)
    {
        var rem = version;
        for (var i = 0; i < 12; i++)
        {
            rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
        }

        var bits = (version << 12) | rem;
        for (var i = 0; i < 18; i++)
        {
            var bit = GetBit(bits, i);
            var a = size - 11 + (i % 3);
            var b = i / 3;
            SetFunctionModule(modules, isFunction, a, b, bit);
            SetFunctionModule(modules, isFunction, b, a, bit);
        }
    }

    private static void PlaceCodewordBits(bool[,] modules, bool[,] isFunction, byte[] codewords, int size)
    {
        var bitCursor = 0;
        var totalBits = codewords.Length * 8;

        // Walks two-column strips from the right edge leftward, alternating upward and downward.
        // Column 6 is the vertical timing pattern, so the strip at 6 shifts to 5. The first strip
        // (right = size − 1, e.g. 20) goes upward because (21 & 2) == 0, and the next one (18)
        // goes downward.
        for (var right = size - 1; right >= 1; right -= 2)
        {
            if (right == 6)
            {
                right = 5;
            }

            for (var vert = 0; vert < size; vert++)
            {
                for (var offset = 0; offset < 2; offset++)
                {
                    var x = right - offset;
                    var upward = (((right + 1) & 2) == 0);
                    var y = upward ? size - 1 - vert : vert;
                    // Function modules are skipped without consuming a bit. Cells left over after
                    // the last codeword stay light before masking.
                    if (isFunction[y, x] || bitCursor >= totalBits)
                    {
                        continue;
                    }

                    // Bits are taken most significant first within each codeword.
                    var value = ((codewords[bitCursor >> 3] >> (7 - (bitCursor & 7))) & 1) != 0;
                    modules[y, x] = value;
                    bitCursor++;
                }
            }
        }
    }

    /// <summary>
    /// Writes the 15-bit format word into both copies, skipping the timing module at row/column 6.
    /// Bits 14..9 go along row 8, bits 8..6 go around the corner, and bits 5..0 go up column 8. The
    /// second copy splits across the top-right row and the bottom-left column.
    /// </summary>
    private static void WriteFormatBitsLevelMMask0(bool[,] modules, bool[,] isFunction, int size)
    {
        // ECC Level M (00) + mask 000 → BCH-coded and XOR-masked format word 101010000010010 (21522)
        const int formatBitsLevelMMask0 = 0b101_0100_0001_0010;

        // Top-left
        for (var i = 0; i <= 5; i++)
        {
            SetFunctionModule(modules, isFunction, 8, i, GetBit(formatBitsLevelMMask0, 14 - i));
        }

        SetFunctionModule(modules, isFunction, 8, 7, GetBit(formatBitsLevelMMask0, 8));
        SetFunctionModule(modules, isFunction, 8, 8, GetBit(formatBitsLevelMMask0, 7));
        SetFunctionModule(modules, isFunction, 7, 8, GetBit(formatBitsLevelMMask0, 6));
        for (var i = 0; i <= 5; i++)
        {
            SetFunctionModule(modules, isFunction, 5 - i, 8, GetBit(formatBitsLevelMMask0, 5 - i));
        }

        // Top-right & bottom-left
        for (var i = 0; i < 8; i++)
        {
            SetFunctionModule(modules, isFunction, 8, size - 1 - i, GetBit(formatBitsLevelMMask0, i));
        }

        for (var i = 8; i < 15; i++)
        {
            SetFunctionModule(modules, isFunction, size - 15 + i, 8, GetBit(formatBitsLevelMMask0, i));
        }
    }

    private static void SetFunctionModule(bool[,] modules, bool[,] isFunction, int r, int c, bool isDark)
    {
        modules[r, c] = isDark;
        isFunction[r, c] = true;
    }

    private static bool GetBit(int value, int bitIndex) => ((value >> bitIndex) & 1) != 0;

    private static void AppendBits(List<bool> bits, int val, int bitLen)
    {
        for (var i = bitLen - 1; i >= 0; i--)
        {
            bits.Add(((val >> i) & 1) != 0);
        }
    }
}
