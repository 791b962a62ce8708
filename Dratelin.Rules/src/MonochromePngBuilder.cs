/*
 * Turns a boolean dark/light grid into a scaled 8-bit grayscale PNG. It also converts such a PNG,
 * or a grid directly, into ESC/POS GS v 0 raster commands, and decodes those commands back into a
 * grid. The PNG route runs DecodePngLuminance and then sets a bit for each luminance value below a
 * threshold, while the grid route sets bits straight from the cells. Both centre the image within
 * the target dot width and share PackBitmapToEscPosGsV0 for the command framing.
 * DecodeEscPosGsV0ToGrid undoes that framing, so an encoded grid comes back widened to the dot
 * width, with its columns shifted by the centring offset.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Dratelin.Rules;

public static class MonochromePngBuilder
{
    /// <summary>
    /// The eight-byte PNG signature, written before the first chunk.
    /// </summary>
    static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Writes an 8-bit grayscale PNG in which a true (dark) cell is 0 and a false cell 255, each
    /// cell drawn as <paramref name="scaleX"/> by <paramref name="scaleY"/> pixels. The grid is
    /// indexed [row, column], as the QR matrix and the ESC/POS grids are. Only pure black and white
    /// are written, so any later threshold reads the modules back exactly, with no anti-aliased
    /// edge pixels.
    /// </summary>
    public static byte[] EncodeBooleanGridToGrayPng(bool[,] grid, int scaleX, int scaleY)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentOutOfRangeException.ThrowIfLessThan(scaleX, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(scaleY, 1);

        int rows = grid.GetLength(0);
        int columns = grid.GetLength(1);
        if (rows == 0 || columns == 0) throw new ArgumentException("A PNG needs at least one row and one column.", nameof(grid));

        // Computed as long so that columns times scale cannot wrap before the size check; for
        // example 33 columns at scaleX 4 give width 132 and a 133-byte scanline.
        long width64 = (long)columns * scaleX;
        long height64 = (long)rows * scaleY;
        // One filter byte per scanline plus one byte per pixel must fit one array.
        if ((width64 + 1) * height64 > Array.MaxLength) throw new ArgumentOutOfRangeException(nameof(grid), $"Scaled PNG raster too large ({width64}x{height64}).");
        int width = (int)width64;
        int height = (int)height64;

        using var output = new MemoryStream();
        output.Write(PngSignature);

        // IHDR: width, height, bit depth 8, colour type 0 (grayscale), deflate, adaptive filtering, no interlace.
        Span<byte> header = stackalloc byte[13];
        // PNG stores both dimensions as big-endian 32-bit values.
        BinaryPrimitives.WriteUInt32BigEndian(header[..4], (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), (uint)height);
        header[8] = 8;
        WritePngChunk(output, "IHDR"u8, header);

        using var compressed = new MemoryStream();
        // leaveOpen keeps compressed usable after this stream is disposed. Disposal at the end of
        // the block flushes the final deflate block and the zlib trailer, so the IDAT can only be
        // written after the block closes.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Filter type 0 (None) leads every scanline; the long runs of 0 and 255 deflate well
            // without a predictor.
            byte[] scanline = new byte[width + 1];
            // The one scanline buffer is reused for every row: byte 0 is never written, so it
            // stays 0 as the filter type, and each row overwrites every pixel byte, so no clearing
            // is needed between rows.
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    // Cell col covers scaleX bytes starting at 1 + col*scaleX; with scaleX 4,
                    // column 2 fills bytes 9 to 12.
                    scanline.AsSpan(1 + col * scaleX, scaleX).Fill(grid[row, col] ? (byte)0 : (byte)255);
                }

                // Vertical scaling writes the same finished scanline scaleY times rather than
                // building extra rows.
                for (int repeat = 0; repeat < scaleY; repeat++)
                {
                    zlib.Write(scanline);
                }
            }
        }

        // GetBuffer avoids a copy but can be longer than the data, so only the first Length bytes
        // go into the single IDAT chunk.
        WritePngChunk(output, "IDAT"u8, compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WritePngChunk(output, "IEND"u8, ReadOnlySpan<byte>.Empty);
        return output.ToArray();
    }

    /// <summary>
    /// Frames one chunk as length, type, data, CRC, with both integers big-endian; the length
    /// counts only the data, and the CRC covers type and data but not the length.
    /// </summary>
    static void WritePngChunk(Stream output, ReadOnlySpan<byte> chunkType, ReadOnlySpan<byte> data)
    {
        Span<byte> lenBuffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(lenBuffer, (uint)data.Length);
        output.Write(lenBuffer);
        output.Write(chunkType);
        if (!data.IsEmpty)
        {
            output.Write(data);
        }
        uint crc = ComputeCrc32(chunkType, data);
        Span<byte> crcBuffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBuffer, crc);
        output.Write(crcBuffer);
    }

    static uint ComputeCrc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // The register starts at all ones and the result is complemented, with type and data fed
        // through one running register.
        uint crc = UpdateCrc32(0xFFFFFFFF, type);
        crc = UpdateCrc32(crc, data);
        return ~crc;
    }

    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial 0xEDB88320: each byte is XORed into the low
    /// bits, then eight shifts apply the polynomial whenever the bit shifted out is 1. The result
    /// is returned uncomplemented so calls can chain.
    /// </summary>
    static uint UpdateCrc32(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : (crc >> 1);
            }
        }
        return crc;
    }
}

/// <summary>
/// Converts images to and from ESC/POS GS v 0 raster streams at one bit per dot, with the most
/// significant bit of each byte being the leftmost dot.
/// </summary>
public static class MonochromeEscPosCodec
{
    static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static byte[] EncodePngToEscPosGsV0(ReadOnlySpan<byte> pngBytes, int targetDotWidth, int maxRowsPerBand = 256)
    {
        // A multiple of 8 keeps every raster row a whole number of bytes.
        if (targetDotWidth <= 0 || (targetDotWidth % 8) != 0) throw new ArgumentOutOfRangeException(nameof(targetDotWidth), "ESC/POS raster dot width must be a positive multiple of 8.");

        var (srcW, srcH, lum255) = DecodePngLuminance(pngBytes);
        int bytesPerRow = targetDotWidth / 8;
        // The bitmap starts all zero (no dots); only dark pixels set bits.
        byte[] rawBitmap = new byte[srcH * bytesPerRow];
        // Centres the image: with 384 dots and a 132-pixel source the offset is 126, so source
        // column 0 lands at dot 126. A source wider than the target gives a negative offset, and
        // only its middle columns are kept.
        int paddingOffset = (targetDotWidth - srcW) / 2;

        for (int y = 0; y < srcH; y++)
        {
            int rowIndex = y * srcW;
            int bitmapRowIndex = y * bytesPerRow;
            for (int x = 0; x < targetDotWidth; x++)
            {
                int srcX = x - paddingOffset;
                // Dots outside the source are treated as white and stay unset.
                byte l = 255;
                if (srcX >= 0 && srcX < srcW)
                {
                    l = lum255[rowIndex + srcX];
                }

                // Luminance 169 prints as a dot and 170 does not.
                if (l < 170)
                {
                    // x >> 3 picks the byte and 0x80 >> (x & 7) the bit; dot 10 sets 0x20 in byte
                    // 1 of its row.
                    rawBitmap[bitmapRowIndex + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return PackBitmapToEscPosGsV0(rawBitmap, targetDotWidth, srcH, maxRowsPerBand);
    }

    public static byte[] EncodeBooleanGridToEscPosGsV0(bool[,] darkGrid, int targetDotWidth, int maxRowsPerBand = 256)
    {
        ArgumentNullException.ThrowIfNull(darkGrid);
        if (targetDotWidth <= 0 || (targetDotWidth % 8) != 0) throw new ArgumentOutOfRangeException(nameof(targetDotWidth), "ESC/POS raster dot width must be a positive multiple of 8.");

        int srcH = darkGrid.GetLength(0);
        int srcW = darkGrid.GetLength(1);
        int bytesPerRow = targetDotWidth / 8;
        byte[] rawBitmap = new byte[srcH * bytesPerRow];
        int paddingOffset = (targetDotWidth - srcW) / 2;

        for (int y = 0; y < srcH; y++)
        {
            int bitmapRowIndex = y * bytesPerRow;
            for (int x = 0; x < targetDotWidth; x++)
            {
                int srcX = x - paddingOffset;
                // The range checks run first, so darkGrid is never indexed outside its columns.
                if (srcX >= 0 && srcX < srcW && darkGrid[y, srcX])
                {
                    rawBitmap[bitmapRowIndex + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }

        return PackBitmapToEscPosGsV0(rawBitmap, targetDotWidth, srcH, maxRowsPerBand);
    }

    /// <summary>
    /// Emits a reset and centre alignment, then the row-major bitmap split into bands of at most
    /// maxRowsPerBand rows, each with its own header, and ends with a feed and a cut.
    /// </summary>
    static byte[] PackBitmapToEscPosGsV0(byte[] packedBitmap, int targetDotWidth, int height, int maxRowsPerBand)
    {
        int bytesPerRow = targetDotWidth / 8;
        using var output = new MemoryStream(packedBitmap.Length + 64);

        // 1. Reset parameters (ESC @)
        output.Write([0x1B, 0x40]);
        // 2. Select justification (ESC a 1 = center alignment)
        output.Write([0x1B, 0x61, 0x01]);

        int processed = 0;
        while (processed < height)
        {
            // For example, 600 rows with a limit of 256 become bands of 256, 256 and 88 rows.
            int currentBandRows = Math.Min(maxRowsPerBand, height - processed);
            // GS v 0 command header spec: m=0 (Normal resolution), xL, xH (bytes per row), yL, yH (band rows)
            output.Write([0x1D, 0x76, 0x30, 0x00, (byte)(bytesPerRow & 0xFF), (byte)((bytesPerRow >> 8) & 0xFF), (byte)(currentBandRows & 0xFF), (byte)((currentBandRows >> 8) & 0xFF)]);

            // Bands are consecutive row slices, because each row occupies bytesPerRow bytes in
            // order.
            int start = processed * bytesPerRow;
            int len = currentBandRows * bytesPerRow;
            output.Write(packedBitmap.AsSpan(start, len));

            processed += currentBandRows;
        }

        // 3. Feed three lines, then cut the paper (GS V 66 0)
        output.Write([0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00]);

        return output.ToArray();
    }

    /// <summary>
    /// Expects the layout PackBitmapToEscPosGsV0 writes: an optional ESC @, an optional three-byte
    /// ESC a, then consecutive GS v 0 bands. Parsing stops at the first bytes that are not a band
    /// header, so the trailing feed and cut are ignored.
    /// </summary>
    public static bool[,] DecodeEscPosGsV0ToGrid(ReadOnlySpan<byte> escPosBytes)
    {
        if (escPosBytes.Length < 12) throw new InvalidDataException("ESC/POS stream is too short.");

        var bands = new List<(int dotWidth, int bandHeight, byte[] bitmap)>();
        int cursor = 0;

        if (cursor + 2 <= escPosBytes.Length && escPosBytes[cursor] == 0x1B && escPosBytes[cursor + 1] == 0x40)
            cursor += 2;
        // Skips three bytes whatever the alignment value is.
        if (cursor + 3 <= escPosBytes.Length && escPosBytes[cursor] == 0x1B && escPosBytes[cursor + 1] == 0x61)
            cursor += 3;

        while (cursor + 8 <= escPosBytes.Length)
        {
            if (escPosBytes[cursor] != 0x1D || escPosBytes[cursor + 1] != 0x76 || escPosBytes[cursor + 2] != 0x30) break;

            int xL = escPosBytes[cursor + 4], xH = escPosBytes[cursor + 5];
            int yL = escPosBytes[cursor + 6], yH = escPosBytes[cursor + 7];
            // Little-endian pairs: 72 bytes per row arrive as xL 72 and xH 0.
            int bytesPerRow = xL | (xH << 8);
            int bandHeight = yL | (yH << 8);
            long rawSize = (long)bytesPerRow * bandHeight;
            cursor += 8;

            // rawSize is checked against the remaining bytes before slicing, so a header claiming
            // more data than exists throws instead of reading out of range.
            if (bytesPerRow <= 0 || bandHeight <= 0 || cursor + rawSize > escPosBytes.Length) throw new InvalidDataException("Corrupt GS v 0 band header in ESC/POS stream.");

            bands.Add((bytesPerRow * 8, bandHeight, escPosBytes.Slice(cursor, (int)rawSize).ToArray()));
            cursor += (int)rawSize;
        }

        if (bands.Count == 0) throw new InvalidDataException("No GS v 0 raster bands found in ESC/POS stream.");

        // The first band fixes the grid width, and any later band of a different width throws
        // inside the loop.
        int globalDotWidth = bands[0].dotWidth;
        int totalHeight = bands.Sum(b => b.bandHeight);
        bool[,] fullGrid = new bool[totalHeight, globalDotWidth];
        int yCursor = 0;

        foreach (var band in bands)
        {
            if (band.dotWidth != globalDotWidth) throw new InvalidDataException("Inconsistent raster band widths in ESC/POS stream.");
            int bpr = band.dotWidth / 8;
            for (int y = 0; y < band.bandHeight; y++)
            {
                int rowOffset = y * bpr;
                for (int x = 0; x < globalDotWidth; x++)
                {
                    // Reverses the bit packing used by the encoders, one dot per grid column.
                    fullGrid[yCursor, x] = (band.bitmap[rowOffset + (x >> 3)] & (0x80 >> (x & 7))) != 0;
                }
                yCursor++;
            }
        }

        return fullGrid;
    }

    /// <summary>
    /// Reads only IHDR and IDAT, concatenating all IDAT data into one zlib stream. It accepts 8-bit
    /// non-interlaced grayscale, RGB, gray-alpha and RGBA, and returns one luminance byte per
    /// pixel, with any alpha composited over white.
    /// </summary>
    public static (int w, int h, byte[] lum255) DecodePngLuminance(ReadOnlySpan<byte> png)
    {
        // 33 bytes is the signature plus a minimal IHDR chunk: 8 + 4 + 4 + 13 + 4.
        if (png.Length < 33 || !png[..8].SequenceEqual(PngSignature)) throw new InvalidDataException("Invalid PNG signature.");

        int width = 0, height = 0;
        byte colorType = 0, bitDepth = 0, interlace = 0;
        using var zlibStream = new MemoryStream();

        int offset = 8;
        while (offset + 8 <= png.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(offset, 4));
            var type = png.Slice(offset + 4, 4);
            int dataStart = offset + 8;
            // A length with its top bit set becomes negative as an int and is rejected here.
            if (length < 0 || dataStart + length + 4 > png.Length) throw new InvalidDataException("Truncated PNG chunk.");

            var data = png.Slice(dataStart, length);
            if (type.SequenceEqual("IHDR"u8))
            {
                if (length < 13) throw new InvalidDataException("Truncated PNG IHDR chunk.");
                width = (int)BinaryPrimitives.ReadUInt32BigEndian(data[..4]);
                height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4));
                bitDepth = data[8];
                colorType = data[9];
                interlace = data[12];
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                zlibStream.Write(data);
            }
            else if (type.SequenceEqual("IEND"u8)) break;

            // Steps past the data and its 4-byte CRC; chunk types other than these three are
            // passed over.
            offset = dataStart + length + 4;
        }

        if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0) throw new InvalidDataException($"Unsupported PNG raster parameters ({width}x{height}, depth={bitDepth}, interlace={interlace}).");

        int bytesPerPixel = colorType switch
        {
            0 => 1,
            2 => 3,
            4 => 2,
            6 => 4,
            _ => throw new InvalidDataException($"Unsupported PNG colorType {colorType}.")
        };
        long stride64 = (long)width * bytesPerPixel;
        // Dividing instead of multiplying checks, without overflow, that height*(stride+1) fits in
        // one array.
        if (stride64 + 1 > Array.MaxLength / height) throw new InvalidDataException($"PNG raster dimensions too large ({width}x{height}).");
        int stride = (int)stride64;
        byte[] decompressed = new byte[height * (stride + 1)];

        zlibStream.Position = 0;
        // ReadExactly throws if the stream holds fewer bytes than the filtered raster needs.
        using (var decompressor = new ZLibStream(zlibStream, CompressionMode.Decompress)) decompressor.ReadExactly(decompressed);

        // Reconstructed rows without the filter byte; each filter reads the already rebuilt row
        // above.
        byte[] scanlines = new byte[height * stride];
        for (int row = 0; row < height; row++)
        {
            byte filter = decompressed[row * (stride + 1)];
            int dataOffset = (row * (stride + 1)) + 1;
            int currentRowOffset = row * stride;
            // This is negative for row 0 but is read only when row > 0.
            int prevRowOffset = (row - 1) * stride;

            for (int x = 0; x < stride; x++)
            {
                byte val = decompressed[dataOffset + x];
                // Left and up-left sit one whole pixel back, and are zero at the start of the row.
                byte left = x >= bytesPerPixel ? scanlines[currentRowOffset + x - bytesPerPixel] : (byte)0;
                byte up = row > 0 ? scanlines[prevRowOffset + x] : (byte)0;
                byte upLeft = row > 0 && x >= bytesPerPixel ? scanlines[prevRowOffset + x - bytesPerPixel] : (byte)0;

                // The byte casts wrap modulo 256 as PNG filters require; the average is summed as
                // int, so left + up of up to 510 is halved before truncation.
                scanlines[currentRowOffset + x] = filter switch
                {
                    0 => val,
                    1 => (byte)(val + left),
                    2 => (byte)(val + up),
                    3 => (byte)(val + ((left + up) >> 1)),
                    4 => (byte)(val + PaethPredictor(left, up, upLeft)),
                    _ => throw new InvalidDataException($"Unsupported PNG scanline filter {filter}.")
                };
            }
        }

        byte[] lum255 = new byte[width * height];
        for (int i = 0; i < width * height; i++)
        {
            int pos = i * bytesPerPixel;
            lum255[i] = colorType switch
            {
                0 => scanlines[pos],
                4 => CompositeOverWhite(scanlines[pos], scanlines[pos + 1]),
                2 => RgbToLuma(scanlines[pos], scanlines[pos + 1], scanlines[pos + 2]),

                6 => RgbAlphaToLumaOverWhite(scanlines[pos], scanlines[pos + 1], scanlines[pos + 2], scanlines[pos + 3]),
                _ => (byte)255
            };
        }
        return (width, height, lum255);
    }

    /// <summary>
    /// Picks whichever neighbour is closest to a + b - c, breaking ties in the order a, b, c; for a
    /// 10, b 20, c 15, p is 15 and c wins.
    /// </summary>
    static byte PaethPredictor(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    /// <summary>
    /// The weights sum to 256, so white stays white: (255 * 256) &gt;&gt; 8 = 255.
    /// </summary>
    static byte RgbToLuma(byte r, byte g, byte b) => (byte)((77 * r + 150 * g + 29 * b) >> 8);

    /// <summary>
    /// Blends toward 255 as alpha falls; gray 0 at alpha 128 gives (255 * 127) / 255 = 127, and
    /// alpha 0 gives 255.
    /// </summary>
    static byte CompositeOverWhite(byte gray, byte alpha) => (byte)(((gray * alpha) + (255 * (255 - alpha))) / 255);

    /// <summary>
    /// Each channel is composited over white before conversion, so fully transparent pixels become
    /// luminance 255 and do not print.
    /// </summary>
    static byte RgbAlphaToLumaOverWhite(byte r, byte g, byte b, byte a)
    {

        byte r255 = (byte)(((r * a) + (255 * (255 - a))) / 255);
        byte g255 = (byte)(((g * a) + (255 * (255 - a))) / 255);
        byte b255 = (byte)(((b * a) + (255 * (255 - a))) / 255);
        return RgbToLuma(r255, g255, b255);
    }
}
