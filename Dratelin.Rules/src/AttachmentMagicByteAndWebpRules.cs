/*
 * Screens uploaded attachment bytes before image conversion and checks the WebP produced
 * afterwards. InspectUploadPayload runs a fixed sequence of checks: size, declared extension,
 * declared MIME type, rejected byte signatures and script-like text, then the accepted image
 * signatures. It returns a result whose second field labels either the rejection reason or the
 * detected format. ValidateSourceDimensions caps the decoded source size. ValidateCleanRiffWebp
 * walks the output RIFF chunks, rejects metadata chunks and bounds the output dimensions.
 * SanitizeOriginalFileName is used by InspectUploadPayload, and its result is carried in every
 * inspection result.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dratelin.Rules;

public static class AttachmentMagicByteAndWebpRules
{
    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes, compared against the raw payload length.
    /// </summary>
    public const int MaxAttachmentUploadBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Per-axis ceiling for the output WebP, enforced in ValidateCleanRiffWebp, far below the
    /// source decode limit.
    /// </summary>
    public const int MaxWebpDimensionPx = 2048;
    /// <summary>
    /// Per-axis ceiling on the source image; ValidateSourceDimensions also applies
    /// MaxDecodePixelCount to the product of both axes.
    /// </summary>
    public const int MaxDecodeDimensionPx = 8192;
    public const long MaxDecodePixelCount = 25_000_000;

    /// <summary>
    /// Path.GetExtension returns the leading dot, so entries include it; the comparer makes ".EXE"
    /// and ".exe" match.
    /// </summary>
    private static readonly HashSet<string> ForbiddenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".bat", ".cmd", ".com", ".scr", ".msi", ".ps1", ".vbs", ".js", ".mjs", ".cjs",
        ".hta", ".html", ".htm", ".xhtml", ".svg", ".svgz", ".xml", ".php", ".phtml", ".sh", ".bash",
        ".py", ".rb", ".pl", ".jar", ".war", ".apk", ".zip", ".rar", ".7z", ".pdf", ".doc", ".docm", ".xlsm"
    };

    /// <summary>
    /// Every rejection check runs before any acceptance check, so an upload with valid image
    /// signature bytes is still refused if its name, MIME type or embedded text fails a rule. The
    /// first failing rule decides the returned code and message.
    /// </summary>
    public static AttachmentHeaderInspectionResult InspectUploadPayload(
        ReadOnlySpan<byte> rawBytes,
        string? declaredFileName,
        string? declaredContentType)
    {
        // Computed before any check so rejected results also carry a usable display name.
        var sanitizedName = SanitizeOriginalFileName(declaredFileName);

        if (rawBytes.IsEmpty)
        {
            return new AttachmentHeaderInspectionResult(
                false,
                "EMPTY",
                sanitizedName,
                "ATTACHMENT_EMPTY",
                "الملف المرفوع فارغ؛ يرجى اختيار صورة صالحة.");
        }

        if (rawBytes.Length > MaxAttachmentUploadBytes)
        {
            return new AttachmentHeaderInspectionResult(
                false,
                "OVERSIZED",
                sanitizedName,
                "ATTACHMENT_SIZE_EXCEEDED",
                "حجم الملف يتجاوز الحد الأقصى المسموح به للمرفق الواحد (15 ميجابايت).");
        }

        if (!string.IsNullOrWhiteSpace(declaredFileName))
        {
            // Only the last extension is examined: "a.tar.zip" yields ".zip", and a name with no
            // dot yields an empty string, which skips the check.
            var extension = Path.GetExtension(declaredFileName.Trim());
            if (!string.IsNullOrWhiteSpace(extension) && ForbiddenExtensions.Contains(extension))
            {
                return new AttachmentHeaderInspectionResult(
                    false,
                    "FORBIDDEN_EXTENSION",
                    sanitizedName,
                    "UNSUPPORTED_ATTACHMENT_TYPE",
                    "نوع الملف المرفوع غير مسموح به؛ يُسمح برفع الصور النقطية الآمنة فقط.");
            }
        }

        if (!string.IsNullOrWhiteSpace(declaredContentType))
        {
            // Parameters after ';' are dropped, and matching is by substring, so "image/svg+xml;
            // charset=utf-8" is caught by "svg".
            var mime = declaredContentType.Split(';')[0].Trim();
            if (mime.Contains("svg", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("html", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("ecmascript", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("x-msdownload", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("x-dosexec", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("pdf", StringComparison.OrdinalIgnoreCase))
            {
                return new AttachmentHeaderInspectionResult(
                    false,
                    "FORBIDDEN_MIME",
                    sanitizedName,
                    "UNSUPPORTED_ATTACHMENT_TYPE",
                    "نوع محتوى الملف غير مسموح به؛ يُقبل رفع الصور النقطية فقط ليتم تحويلها إلى WebP آمن.");
            }
        }

        // Each length guard prevents indexing past short payloads; the text scan covers only the
        // first and last 2048 bytes.
        if ((rawBytes.Length >= 2 && rawBytes[0] == 0x4D && rawBytes[1] == 0x5A) ||
            (rawBytes.Length >= 4 && rawBytes[0] == 0x7F && rawBytes[1] == 0x45 && rawBytes[2] == 0x4C && rawBytes[3] == 0x46) ||
            (rawBytes.Length >= 2 && rawBytes[0] == 0x23 && rawBytes[1] == 0x21) ||
            (rawBytes.Length >= 4 && rawBytes[0] == 0x50 && rawBytes[1] == 0x4B && rawBytes[2] == 0x03 && rawBytes[3] == 0x04) ||
            (rawBytes.Length >= 5 && rawBytes[..5].SequenceEqual("%PDF-"u8)) ||
            ContainsScriptOrSvgSignature(rawBytes))
        {
            return new AttachmentHeaderInspectionResult(
                false,
                "EXECUTABLE_OR_SCRIPT",
                sanitizedName,
                "UNSUPPORTED_ATTACHMENT_TYPE",
                "تم رفض الملف لاحتوائه على توقيع تنفيذي أو نصي غير مسموح به.");
        }

        // Reached only after the rejection checks; the first matching signature decides the label.
        if (rawBytes.Length >= 3 && rawBytes[0] == 0xFF && rawBytes[1] == 0xD8 && rawBytes[2] == 0xFF)
        {
            return new AttachmentHeaderInspectionResult(true, "JPEG", sanitizedName);
        }

        ReadOnlySpan<byte> pngMagic = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (rawBytes.Length >= 8 && rawBytes[..8].SequenceEqual(pngMagic))
        {
            return new AttachmentHeaderInspectionResult(true, "PNG", sanitizedName);
        }

        if (rawBytes.Length >= 12 &&
            rawBytes[..4].SequenceEqual("RIFF"u8) &&
            rawBytes[8..12].SequenceEqual("WEBP"u8))
        {
            return new AttachmentHeaderInspectionResult(true, "WEBP", sanitizedName);
        }

        if (rawBytes.Length >= 6 && (rawBytes[..6].SequenceEqual("GIF87a"u8) || rawBytes[..6].SequenceEqual("GIF89a"u8)))
        {
            return new AttachmentHeaderInspectionResult(true, "GIF", sanitizedName);
        }

        // A two-byte signature alone is not enough here; at least 26 bytes are required.
        if (rawBytes.Length >= 26 && rawBytes[0] == 0x42 && rawBytes[1] == 0x4D)
        {
            return new AttachmentHeaderInspectionResult(true, "BMP", sanitizedName);
        }

        // Any payload that matches none of the accepted signatures is rejected rather than passed
        // to conversion.
        return new AttachmentHeaderInspectionResult(
            false,
            "UNKNOWN_BINARY",
            sanitizedName,
            "UNSUPPORTED_ATTACHMENT_TYPE",
            "تعذّر التعرف على البصمة الثنائية للصورة؛ الصيغ المقبولة للتحويل هي JPEG وPNG وWebP وGIF وBMP فقط.");
    }

    /// <summary>
    /// Zero or negative sizes are checked first. An image can pass both axis limits and still fail
    /// the pixel budget: 6000×5000 = 30,000,000 exceeds 25,000,000.
    /// </summary>
    public static (bool Ok, string? Code, string? ArabicMessage) ValidateSourceDimensions(int widthPx, int heightPx)
    {
        if (widthPx <= 0 || heightPx <= 0)
        {
            return (false, "INVALID_IMAGE_DIMENSIONS", "أبعاد الصورة المرفوعة غير صالحة.");
        }

        var overPerSingleAxis = widthPx > MaxDecodeDimensionPx || heightPx > MaxDecodeDimensionPx;
        // The long cast keeps large products such as 50,000×50,000 from overflowing int before the
        // comparison.
        var overPixelBudget = (long)widthPx * heightPx > MaxDecodePixelCount;
        if (overPerSingleAxis || overPixelBudget)
        {
            return (
                false,
                "IMAGE_DIMENSIONS_EXCEEDED",
                $"أبعاد الصورة المرفوعة ({widthPx}×{heightPx}) تتجاوز الحد الأقصى الآمن للمعالجة ({MaxDecodeDimensionPx}×{MaxDecodeDimensionPx} بحد أقصى {MaxDecodePixelCount:N0} بكسل).");
        }

        return (true, null, null);
    }

    /// <summary>
    /// Needs at least 20 bytes: a 12-byte RIFF/WEBP header plus one 8-byte chunk header. Chunks are
    /// scanned until the container end. Width and height come from the first dimension-bearing
    /// chunk, with VP8X taking precedence.
    /// </summary>
    public static CleanWebpInspectionResult ValidateCleanRiffWebp(ReadOnlySpan<byte> webpBytes)
    {
        if (webpBytes.Length < 20 || !webpBytes[..4].SequenceEqual("RIFF"u8) || !webpBytes[8..12].SequenceEqual("WEBP"u8))
        {
            return new CleanWebpInspectionResult(false, 0, 0, Array.Empty<string>(), "INVALID_WEBP_CONTAINER", "مخرج الصورة لا يطابق حاوية RIFF WebP القياسية.");
        }

        var declaredRiffSize = BinaryPrimitives.ReadUInt32LittleEndian(webpBytes.Slice(4, 4));
        // The RIFF size field counts bytes after the first 8, so the full container is
        // declaredRiffSize + 8 bytes.
        if (declaredRiffSize + 8 > webpBytes.Length)
        {
            return new CleanWebpInspectionResult(false, 0, 0, Array.Empty<string>(), "TRUNCATED_WEBP_CONTAINER", "حاوية الصورة الناتجة غير مكتملة.");
        }

        var chunkIds = new List<string>(capacity: 4);
        var width = 0;
        var height = 0;
        var offset = 12;
        // Trailing bytes beyond the declared container are ignored by the chunk walk.
        var containerEnd = (int)Math.Min(webpBytes.Length, declaredRiffSize + 8L);

        // Each chunk has a 4-byte ASCII id followed by a 4-byte little-endian payload size.
        while (offset + 8 <= containerEnd)
        {
            var id = Encoding.ASCII.GetString(webpBytes.Slice(offset, 4));
            var payloadSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(webpBytes.Slice(offset + 4, 4));
            var payloadStart = offset + 8;
            // A size above int.MaxValue becomes negative after the cast, so both tests are needed
            // to keep the slice inside the container.
            if (payloadSize < 0 || payloadSize > containerEnd - payloadStart)
            {
                return new CleanWebpInspectionResult(false, 0, 0, chunkIds, "CORRUPT_WEBP_CHUNK", "تم رصد مقطع تالف داخل ملف WebP الناتج.");
            }

            // Ids are recorded before the metadata test, so a rejection's list ends with the
            // offending chunk.
            chunkIds.Add(id);
            if (string.Equals(id, "EXIF", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "ICCP", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "XMP ", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "XMP\0", StringComparison.OrdinalIgnoreCase))
            {
                // Width and height here reflect only chunks seen so far and may still be zero.
                return new CleanWebpInspectionResult(false, width, height, chunkIds, "METADATA_CHUNK_DETECTED", "فشل التحقق الأمني: لا تزال الصورة تحتوي على بيانات وصفية غير مسموح بها.");
            }

            var payload = webpBytes.Slice(payloadStart, payloadSize);
            if (id == "VP8X" && payload.Length >= 10)
            {
                // VP8X stores canvas size minus one as 24-bit little-endian values; bytes FF 03 00
                // give 1023 + 1 = 1024.
                width = 1 + (payload[4] | (payload[5] << 8) | (payload[6] << 16));
                height = 1 + (payload[7] | (payload[8] << 8) | (payload[9] << 16));
            }
            else if (id == "VP8 " && width == 0 && payload.Length >= 10 && payload[3] == 0x9D && payload[4] == 0x01 && payload[5] == 0x2A)
            {
                // Only the low 14 bits of each 16-bit field are kept; this branch runs only when
                // no earlier chunk has set the width.
                width = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(6, 2)) & 0x3FFF;
                height = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(8, 2)) & 0x3FFF;
            }
            else if (id == "VP8L" && width == 0 && payload.Length >= 5 && payload[0] == 0x2F)
            {
                // VP8L packs width−1 into bits 0–13 and height−1 into bits 14–27; bits 0x00040063
                // give width 100 and height 17.
                var bits = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(1, 4));
                width = (int)((bits & 0x3FFF) + 1);
                height = (int)(((bits >> 14) & 0x3FFF) + 1);
            }

            // Odd-sized payloads are followed by one padding byte, so a 5-byte payload advances
            // the offset by 6.
            offset = payloadStart + payloadSize + (payloadSize & 1);
        }

        // A file with no recognised dimension chunk leaves both values at 0 and fails here.
        if (width <= 0 || height <= 0 || width > MaxWebpDimensionPx || height > MaxWebpDimensionPx)
        {
            return new CleanWebpInspectionResult(false, width, height, chunkIds, "WEBP_DIMENSIONS_OUT_OF_RANGE", $"أبعاد ملف WebP الناتج ({width}×{height}) خارج النطاق المسموح به (1..{MaxWebpDimensionPx}).");
        }

        return new CleanWebpInspectionResult(true, width, height, chunkIds, null, null);
    }

    /// <summary>
    /// Keeps letters, digits, space, '-' and '_' from the base name, capped at 64 characters, and
    /// always appends ".webp". For example, "C:\docs\My Photo (1).PNG" becomes "My Photo 1.webp";
    /// empty input gives "attachment.webp".
    /// </summary>
    public static string SanitizeOriginalFileName(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return "attachment.webp";
        }

        var trimmed = rawName.Trim();
        // Backslashes become '/' so Path.GetFileName strips Windows-style directories on every
        // platform.
        var normalizedSeparators = trimmed.Replace('\\', '/');
        var leaf = Path.GetFileName(normalizedSeparators);
        var beforeExtension = Path.GetFileNameWithoutExtension(leaf);

        var builder = new StringBuilder(Math.Min(beforeExtension.Length, 64));
        foreach (var character in beforeExtension)
        {
            var isAlphaOrDigit = char.IsLetterOrDigit(character);
            var isAllowedSymbol = character is ' ' or '-' or '_';
            if (isAlphaOrDigit || isAllowedSymbol)
            {
                builder.Append(character);
                // The cap counts only kept characters, so long inputs stop as soon as 64 have been
                // appended.
                if (builder.Length >= 64)
                {
                    break;
                }
            }
        }

        // Trimming may empty a name made only of spaces or of dropped symbols, which then falls
        // back to the default.
        var candidate = builder.ToString().Trim();
        return string.IsNullOrWhiteSpace(candidate) ? "attachment.webp" : candidate + ".webp";
    }

    /// <summary>
    /// Scans the first 2048 bytes for five markup or script markers. For longer inputs it also
    /// scans the last 2048 bytes for three of them; inputs between 2049 and 4095 bytes are partly
    /// scanned twice.
    /// </summary>
    private static bool ContainsScriptOrSvgSignature(ReadOnlySpan<byte> bytes)
    {
        const int scanWindowBytes = 2048;
        var head = bytes[..Math.Min(bytes.Length, scanWindowBytes)];
        if (SpanContainsAsciiCaseInsensitive(head, "<svg"u8) ||
            SpanContainsAsciiCaseInsensitive(head, "<!doctype html"u8) ||
            SpanContainsAsciiCaseInsensitive(head, "<html"u8) ||
            SpanContainsAsciiCaseInsensitive(head, "<script"u8) ||
            SpanContainsAsciiCaseInsensitive(head, "<?php"u8))
        {
            return true;
        }

        if (bytes.Length > scanWindowBytes)
        {
            var tail = bytes[^Math.Min(bytes.Length, scanWindowBytes)..];
            if (SpanContainsAsciiCaseInsensitive(tail, "<script"u8) ||
                SpanContainsAsciiCaseInsensitive(tail, "<?php"u8) ||
                SpanContainsAsciiCaseInsensitive(tail, "<svg"u8))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Naive scan with ASCII case folding; only the haystack is folded, so every needle must
    /// already be lowercase ASCII.
    /// </summary>
    private static bool SpanContainsAsciiCaseInsensitive(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needleAsciiLower)
    {
        if (haystack.Length < needleAsciiLower.Length)
        {
            return false;
        }

        var max = haystack.Length - needleAsciiLower.Length;
        for (var i = 0; i <= max; i++)
        {
            var match = true;
            for (var j = 0; j < needleAsciiLower.Length; j++)
            {
                var candidate = haystack[i + j];
                // Adding 32 maps 'A'..'Z' onto 'a'..'z'; bytes outside that range, including
                // non-ASCII ones, are compared unchanged.
                if (candidate is >= (byte)'A' and <= (byte)'Z')
                {
                    candidate = (byte)(candidate + 32);
                }

                if (candidate != needleAsciiLower[j])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return true;
            }
        }

        return false;
    }
}
