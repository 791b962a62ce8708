/*
 * Decodes an in-memory PNG to one luminance byte per pixel and thresholds it into a 1-bit raster
 * centred in a dot width that is a multiple of 8. It then writes an ESC/POS stream: printer init,
 * centre alignment, one or more GS v 0 raster bands, three line feeds and a GS V cut command.
 * DecodePngLuminance walks the chunks and joins every IDAT payload. It inflates the result with
 * zlib, undoes the per-row scanline filters and composites any alpha over white. Only 8-bit,
 * non-interlaced greyscale, grey-alpha, RGB or RGBA images get through.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Thermal enhancement for the receipt mark: converts an in-memory PNG into a monochrome ESC/POS
/// GS v 0 raster block.
/// </summary>
public static class PngMonochromeEscPosEncoder
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Returns the full byte stream to send to the printer. Images narrower than targetDotWidth get
    /// white side margins, and wider ones are cropped evenly on both sides.
    /// </summary>
    public static byte[] EncodePngToEscPosGsV0(ReadOnlySpan<byte> pngBytes, int targetDotWidth, int maxRowsPerBand = 256)
    {
        if (targetDotWidth <= 0 || (targetDotWidth % 8) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(targetDotWidth),
                "ESC/POS raster dot width must be a positive multiple of 8.");
        }

        var (srcW, srcH, gray) = DecodePngLuminance(pngBytes);
        var bytesPerRow = targetDotWidth / 8;
        var raster = new byte[srcH * bytesPerRow];
        // Example: a 200-pixel image on 384 dots gives an offset of 92 white dots on the left. A
        // 400-pixel image gives -8, so source columns 0 to 7 and 392 to 399 are dropped.
        var xOffset = (targetDotWidth - srcW) / 2;
        for (var row = 0; row < srcH; row++)
        {
            var sourceOffset = row * srcW;
            var targetRowOffset = row * bytesPerRow;
            for (var dotX = 0; dotX < targetDotWidth; dotX++)
            {
                var sourceX = dotX - xOffset;
                // Transparent and white-margin pixels print as white; dark pixels become black dots.
                byte luma = 255;
                if (sourceX is >= 0 && sourceX < srcW)
                {
                    luma = gray[sourceOffset + sourceX];
                }

                // Fixed black/white threshold for the stamp (no grayscale dithering).
                if (luma < 170)
                {
                    // Dots are packed most significant bit first, so dot 10 sets mask 0x20 in byte
                    // 1 of the row.
                    raster[targetRowOffset + (dotX >> 3)] |= (byte)(0x80 >> (dotX & 7));
                }
            }
        }

        using var ms = new MemoryStream(raster.Length + 64);
        ms.Write([0x1B, 0x40]);     // initialize printer
        ms.Write([0x1B, 0x61, 0x01]); // center alignment

        // Splits the raster into bands of at most maxRowsPerBand rows, each with its own header (m
        // = 0, width in bytes, then row count, both low byte first). Example: 600 rows at 256 per
        // band gives bands of 256, 256 and 88.
        for (var y = 0; y < srcH;)
        {
            var bandRows = Math.Min(maxRowsPerBand, srcH - y);
            var header = new byte[]
            {
                0x1D, 0x76, 0x30, 0x00,
                (byte)(bytesPerRow & 0xFF),
                (byte)((bytesPerRow >> 8) & 0xFF),
                (byte)(bandRows & 0xFF),
                (byte)((bandRows >> 8) & 0xFF),
            };
            ms.Write(header);
            ms.Write(raster.AsSpan(y * bytesPerRow, bandRows * bytesPerRow));
            y += bandRows;
        }

        ms.Write([0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00]);
        return ms.ToArray();
    }

    internal static (int width, int height, byte[] luminance) DecodePngLuminance(ReadOnlySpan<byte> png)
    {
        // 33 bytes is the smallest file that can hold the signature plus a complete IHDR chunk (4
        // length + 4 type + 13 data + 4 CRC).
        if (png.Length < 33 || !png[..8].SequenceEqual(PngSignature))
        {
            throw new InvalidDataException("Invalid PNG signature.");
        }

        // -- Chunk walker --
        int w = 0, h = 0;
        byte bitDepth = 0, colorType = 0, interlace = 0;

        using var idBuf = new MemoryStream();
        var pos = 8;
        while (pos + 8 <= png.Length)
        {
            // A length above int.MaxValue turns negative in the cast and is rejected just below.
            // The trailing 4-byte CRC is skipped, not checked.
            var chunkLength = (int)BinaryPrimitives.ReadUInt32BigEndian(png.Slice(pos, 4));
            var chunkType = png.Slice(pos + 4, 4);
            var dataOffset = pos + 8;
            if (chunkLength < 0 || dataOffset + chunkLength + 4 > png.Length)
            {
                throw new InvalidDataException("Truncated PNG chunk.");
            }

            var data = png.Slice(dataOffset, chunkLength);
            if (chunkType.SequenceEqual("IHDR"u8))
            {
                if (data.Length < 13)
                {
                    throw new InvalidDataException("Truncated PNG IHDR chunk.");
                }

                // Widths or heights above int.MaxValue also go negative and fail the check after
                // the walk.
                w = (int)BinaryPrimitives.ReadUInt32BigEndian(data[..4]);
                h = (int)BinaryPrimitives.ReadUInt32BigEndian(data[4..8]);
                bitDepth = data[8];
                colorType = data[9];
                interlace = data[12];
            }
            else if (chunkType.SequenceEqual("IDAT"u8))
            {
                idBuf.Write(data);
            }
            else if (chunkType.SequenceEqual("IEND"u8))
            {
                break;
            }

            pos = dataOffset + chunkLength + 4;
        }

        // Palette images (colour type 3) pass this check but are refused by the bytes-per-pixel
        // switch below.
        if (w <= 0 || h <= 0 || bitDepth != 8 || interlace != 0)
        {
            throw new InvalidDataException(
                $"Unsupported PNG raster parameters ({w}x{h}, depth={bitDepth}, interlace={interlace}).");
        }

        // bytes per pixel
        var bpp = colorType switch
        {
            0 => 1,
            2 => 3,
            4 => 2,
            6 => 4,
            _ => throw new InvalidDataException($"Unsupported PNG colorType {colorType}."),
        };

        var rowBytesLong = (long)w * bpp;
        // Ensures h * (rowBytes + 1) fits in one array before anything is allocated, so every
        // later size product also stays in range.
        if (rowBytesLong + 1 > Array.MaxLength / h)
        {
            throw new InvalidDataException(
                $"Unsupported PNG raster dimensions ({w}x{h}).");
        }

        var rowBytes = (int)rowBytesLong;
        // Each row in the inflated data carries a leading filter-type byte. Example: 100x50 RGBA
        // gives rowBytes 400 and filteredSize 50 * 401 = 20050.
        var filteredSize = h * (rowBytes + 1);

        // Grow the inflated buffer with the data actually present instead of trusting the header size up front.
        byte[] filtered;
        idBuf.Position = 0;
        using (var zs = new ZLibStream(idBuf, CompressionMode.Decompress))
        using (var inflated = new MemoryStream())
        {
            var chunk = new byte[81920];
            // Inflates exactly the expected size. Extra compressed data is ignored, and data that
            // ends early throws instead of leaving rows missing.
            while (inflated.Length < filteredSize)
            {
                var toRead = (int)Math.Min(chunk.Length, filteredSize - inflated.Length);
                var read = zs.Read(chunk, 0, toRead);
                if (read == 0)
                {
                    throw new EndOfStreamException("Truncated PNG image data.");
                }

                inflated.Write(chunk, 0, read);
            }

            filtered = inflated.ToArray();
        }

        // Undo scanline filters
        var recon = new byte[h * rowBytes];
        for (var row = 0; row < h; row++)
        {
            // Filters read already reconstructed bytes, so rows must be undone top to bottom and
            // left to right. Left and upLeft look back one whole pixel (bpp bytes), and anything
            // outside the image counts as zero.
            var filterByte = filtered[row * (rowBytes + 1)];
            var srcStart = row * (rowBytes + 1) + 1;
            var srcRow = filtered.AsSpan(srcStart, rowBytes);
            var dstStart = row * rowBytes;

            for (var i = 0; i < rowBytes; i++)
            {
                var x = srcRow[i];
                var left = i >= bpp ? recon[dstStart + i - bpp] : (byte)0;
                var up = row > 0 ? recon[(row - 1) * rowBytes + i] : (byte)0;
                var upLeft = row > 0 && i >= bpp ? recon[(row - 1) * rowBytes + i - bpp] : (byte)0;

                recon[dstStart + i] = filterByte switch
                {
                    0 => x,
                    1 => (byte)(x + left),
                    2 => (byte)(x + up),
                    3 => (byte)(x + ((left + up) >> 1)),
                    4 => (byte)(x + PaethPredictor(left, up, upLeft)),
                    _ => throw new InvalidDataException($"Unsupported PNG scanline filter {filterByte}."),
                };
            }
        }

        // Convert to grayscale luminance
        var gray = new byte[w * h];
        // The bytes-per-pixel switch has already rejected any other colour type, so the 255
        // fallback is never reached.
        for (var px = 0; px < w * h; px++)
        {
            var off = px * bpp;
            gray[px] = colorType switch
            {
                0 => recon[off],
                4 => CompositeOverWhite(recon[off], recon[off + 1]),
                2 => RgbToLuma(recon[off], recon[off + 1], recon[off + 2]),
                6 => RgbAlphaToLumaOverWhite(recon[off], recon[off + 1], recon[off + 2], recon[off + 3]),
                _ => 255,
            };
        }

        return (w, h, gray);
    }

    private static byte PaethPredictor(byte a, byte b, byte c)
    {
        // On ties, a (left) wins over b (up), and b wins over c (up-left).
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc)
        {
            return a;
        }

        return pb <= pc ? b : c;
    }

    /// <summary>
    /// Integer Rec.601 luma approximation for black-and-white thermal output.
    /// </summary>
    private static byte RgbToLuma(byte r, byte g, byte b)
    {
        // The weights add up to 256, so the shift divides exactly and pure white (255, 255, 255)
        // stays 255.
        return (byte)(((77 * r) + (150 * g) + (29 * b)) >> 8);
    }

    private static byte CompositeOverWhite(byte gray, byte alpha)
    {
        // Blends toward white by the missing opacity. Example: gray 0 with alpha 128 gives (0 +
        // 255 * 127) / 255 = 127, and alpha 0 always gives 255.
        return (byte)(((gray * alpha) + (255 * (255 - alpha))) / 255);
    }

    private static byte RgbAlphaToLumaOverWhite(byte r, byte g, byte b, byte a)
    {
        // Each channel is blended over white on its own before the luma weights are applied.
        var rr = (byte)((r * a + 255 * (255 - a)) / 255);
        var gg = (byte)((g * a + 255 * (255 - a)) / 255);
        var bb = (byte)((b * a + 255 * (255 - a)) / 255);
        return RgbToLuma(rr, gg, bb);
    }
}
