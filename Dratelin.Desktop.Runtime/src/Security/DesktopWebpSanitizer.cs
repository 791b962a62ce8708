/*
 * Turns an uploaded image, given as Base64 text or raw bytes, into a freshly encoded WebP with
 * metadata chunks removed. It reports every result, good or bad, through an outcome record rather
 * than by throwing. The Base64 entry point checks length and decodes, then hands off to the byte
 * entry point. That method runs the shared upload rules and a dimension check, decodes with
 * SkiaSharp, and scales the image to fit 2048 pixels on each side. It then redraws the pixels onto
 * a new RGBA bitmap, encodes that bitmap as WebP, and passes the result through the RIFF chunk
 * stripper.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Dratelin.Rules;
using SkiaSharp;

namespace Dratelin.Desktop.Runtime.Security;

public sealed record SanitizedWebpOutcome(bool Succeeded, byte[]? CleanWebpBytes, string? ErrorMessageAr);

/// <summary>
/// WebP sanitizer: metadata strip + re‑encode.
/// </summary>
public static class DesktopWebpSanitizer
{
    public static SanitizedWebpOutcome SanitizeBase64ToCleanWebp(string base64Content, string? fileName = null)
    {
        if (string.IsNullOrWhiteSpace(base64Content))
        {
            return new SanitizedWebpOutcome(false, null, "محتوى الصورة المرفقة فارغ.");
        }

        // Capping the string length before decoding rejects oversized input without allocating the
        // decoded buffer.
        const int MaxBase64Length = 11184874;
        if (base64Content.Length > MaxBase64Length)
        {
            return new SanitizedWebpOutcome(false, null, "حجم الصورة المرفقة يتجاوز الحد الأقصى المسموح به (8 ميجابايت).");
        }

        byte[] rawBytes;
        try
        {
            // Trim removes surrounding whitespace, which the length check above still counted.
            rawBytes = Convert.FromBase64String(base64Content.Trim());
        }
        catch (FormatException)
        {
            return new SanitizedWebpOutcome(false, null, "صيغة بيانات Base64 للمرفق غير صالحة.");
        }

        return SanitizeBytesToCleanWebp(rawBytes, fileName);
    }

    public static SanitizedWebpOutcome SanitizeBytesToCleanWebp(ReadOnlySpan<byte> rawBytes, string? fileName = null)
    {
        // An absent name falls back to a WebP name, and a given name is cut down to its last path
        // segment so directory parts never reach the rules check.
        var normalizedFileName = string.IsNullOrWhiteSpace(fileName)
            ? "attachment.webp"
            : Path.GetFileName(fileName.Trim());

        // The shared upload rules see a copy of the raw bytes before any decoding happens, and
        // their own error text is returned when they reject the payload.
        var headerInspection = AttachmentMagicByteAndWebpRules.InspectUploadPayload(rawBytes.ToArray(), normalizedFileName, null);
        if (!headerInspection.IsAllowed)
        {
            return new SanitizedWebpOutcome(false, null, headerInspection.ErrorMessageAr ?? "الملف المرفق غير مسموح به أو يتجاوز الحد المسموح.");
        }

        try
        {
            using var sourceData = SKData.CreateCopy(rawBytes);
            using var codec = SKCodec.Create(sourceData);
            if (codec is null)
            {
                return new SanitizedWebpOutcome(false, null, "الملف المرفق ليس صورة صالحة أو تعذر قراءة ترويستها.");
            }

            // Dimensions come from the codec header, so an oversized image is refused before its
            // pixels are allocated.
            var (dimensionsOk, _, dimensionError) = AttachmentMagicByteAndWebpRules.ValidateSourceDimensions(
                codec.Info.Width,
                codec.Info.Height);
            if (!dimensionsOk)
            {
                return new SanitizedWebpOutcome(false, null, dimensionError ?? "أبعاد الصورة المرفقة تتجاوز الحد الآمن للمعالجة.");
            }

            using var sourceBitmap = SKBitmap.Decode(codec);
            if (sourceBitmap is null || sourceBitmap.Width <= 0 || sourceBitmap.Height <= 0)
            {
                return new SanitizedWebpOutcome(false, null, "تعذر فك ترميز الصورة المرفقة.");
            }

            const int maxDimension = 2048;
            var targetWidth = sourceBitmap.Width;
            var targetHeight = sourceBitmap.Height;
            // Example: a 4096x3000 source gives scale min(0.5, 0.6827) = 0.5, so the result is
            // 2048x1500. Images already within 2048 on both sides keep their size.
            if (targetWidth > maxDimension || targetHeight > maxDimension)
            {
                var scale = Math.Min((double)maxDimension / targetWidth, (double)maxDimension / targetHeight);
                targetWidth = Math.Clamp((int)Math.Round(targetWidth * scale, MidpointRounding.AwayFromZero), 1, maxDimension);
                targetHeight = Math.Clamp((int)Math.Round(targetHeight * scale, MidpointRounding.AwayFromZero), 1, maxDimension);
            }

            // Only decoded pixels are drawn into this new bitmap, so nothing from the source
            // container carries into the encoded output.
            using var normalizedBitmap = new SKBitmap(new SKImageInfo(targetWidth, targetHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(normalizedBitmap))
            {
                // Clearing to transparent gives any pixel the draw does not cover a defined value.
                canvas.Clear(SKColors.Transparent);
                using var sourceImage = SKImage.FromBitmap(sourceBitmap);
                canvas.DrawImage(
                    sourceImage,
                    new SKRect(0f, 0f, targetWidth, targetHeight),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                canvas.Flush();
            }

            using var normalizedImage = SKImage.FromBitmap(normalizedBitmap);
            // Lossy WebP at quality 85. A null result means the encoder failed, and that becomes a
            // failure outcome.
            using var encodedData = normalizedImage.Encode(SKEncodedImageFormat.Webp, quality: 85);
            if (encodedData is null)
            {
                return new SanitizedWebpOutcome(false, null, "تعذر إعادة ترميز الصورة إلى صيغة WebP الآمنة.");
            }

            // The encoder output still goes through the chunk stripper, so EXIF, ICCP or XMP
            // chunks are dropped if the encoder wrote any.
            var stripped = StripMetadataChunksFromWebp(encodedData.ToArray());
            return new SanitizedWebpOutcome(true, stripped, null);
        }
        catch (Exception ex)
        {
            // Any exception, including InvalidDataException from the stripper, becomes a failed
            // outcome with the exception message appended.
            return new SanitizedWebpOutcome(false, null, $"فشلت معالجة وتطهير الصورة المرفقة: {ex.Message}");
        }
    }

    /// <summary>
    /// Walks the RIFF chunks after the 12-byte header and copies every chunk except EXIF, ICCP and
    /// XMP, in either upper or lower case. Input that lacks the RIFF/WEBP signature comes back
    /// untouched.
    /// </summary>
    public static byte[] StripMetadataChunksFromWebp(byte[] webpBytes)
    {
        if (webpBytes.Length < 12 ||
            !webpBytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !webpBytes.AsSpan(8, 4).SequenceEqual("WEBP"u8))
        {
            return webpBytes;
        }

        using var output = new MemoryStream();
        output.Write(webpBytes, 0, 12);

        var offset = 12;
        var removedMetadata = false;
        while (offset + 8 <= webpBytes.Length)
        {
            var chunkId = webpBytes.AsSpan(offset, 4);
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(webpBytes.AsSpan(offset + 4, 4));
            // RIFF chunks are padded to an even length, so a declared size of 5 occupies 6 bytes.
            var paddedChunkSize = (long)chunkSize + (chunkSize % 2U);
            // The bounds check uses long arithmetic, so a declared size close to uint.MaxValue
            // cannot wrap past the buffer end.
            if (paddedChunkSize < 0 || offset + 8L + paddedChunkSize > webpBytes.Length)
            {
                throw new InvalidDataException("WebP container contains a truncated or invalid RIFF chunk.");
            }

            var chunkLength = (int)paddedChunkSize;
            var nextOffset = offset + 8 + chunkLength;

            var isMetadataChunk =
                chunkId.SequenceEqual("EXIF"u8) ||
                chunkId.SequenceEqual("ICCP"u8) ||
                chunkId.SequenceEqual("XMP "u8) ||
                chunkId.SequenceEqual("XMP\0"u8) ||
                chunkId.SequenceEqual("exif"u8) ||
                chunkId.SequenceEqual("iccp"u8) ||
                chunkId.SequenceEqual("xmp "u8) ||
                chunkId.SequenceEqual("xmp\0"u8);

            if (isMetadataChunk)
            {
                removedMetadata = true;
            }
            else
            {
                output.Write(webpBytes, offset, 8 + chunkLength);
            }

            offset = nextOffset;
        }

        // When nothing was removed, the same array instance is returned and the rebuilt copy is
        // discarded.
        if (!removedMetadata)
        {
            return webpBytes;
        }

        var sanitized = output.ToArray();
        // The RIFF size field counts everything after the "RIFF" tag and the size field itself. A
        // 1000-byte result therefore stores 992.
        var riffPayloadSize = checked((uint)(sanitized.Length - 8));
        BinaryPrimitives.WriteUInt32LittleEndian(sanitized.AsSpan(4, 4), riffPayloadSize);
        return sanitized;
    }
}
