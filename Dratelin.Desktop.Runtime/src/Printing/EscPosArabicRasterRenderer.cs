/*
 * Turns a receipt into bytes for an ESC/POS thermal printer. The receipt is drawn by QuestPDF as a
 * single continuous page at the printer's dot density. The PNG it produces is decoded with Skia,
 * resized to the exact dot width, reduced to one bit per pixel, and wrapped in GS v 0 raster
 * blocks. If a verification code is present, a QR image is built first with Skia and placed into
 * the layout as a PNG. The URL builder and the cash-drawer bytes stand alone and share no state
 * with rendering.
 */
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Dratelin.Rules;
using SkiaSharp;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Renders full Arabic receipts through QuestPDF at 203 DPI with native HarfBuzz shaping,
/// then emits ESC/POS GS v 0 raster blocks.
/// </summary>
public static class EscPosArabicRasterRenderer
{
    /// <summary>Thermal 80 mm paper at 203 DPI — 576 dots.</summary>
    public const int WidthDots80Mm = 576;

    /// <summary>Thermal 58 mm paper at 203 DPI — 384 dots.</summary>
    public const int WidthDots58Mm = 384;

    /// <summary>
    /// Used both for the point-to-dot conversion of the page width and as the rasterizer's DPI, so
    /// the rendered image comes out close to the target dot width.
    /// </summary>
    private const int ThermalDpi = 203;

    private const string DefaultCloudVerifyBaseUrl = "https://app.receipts-cloud.example";

    /// <summary>
    /// A static constructor runs before any member of the class is first used, so these QuestPDF
    /// settings are in place before any document is created.
    /// </summary>
    static EscPosArabicRasterRenderer()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
        QuestPDF.Settings.UseSystemFonts = true;
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Public API
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>Cash-drawer kick bytes: ESC p 0 m1 m2 (pin-2, 50 ms pulse, 500 ms off).</summary>
    public static byte[] CreateCashDrawerKickBytes()
        => [0x1B, 0x70, 0x00, 0x19, 0xFA];

    /// <summary>Builds the public verification URL for a Sales Document.</summary>
    public static string BuildVerificationUrl(string verificationCode, string? configuredCloudBaseUrl = null)
    {
        // A trailing slash is trimmed so the joined path never gets a doubled slash; blank or null
        // input falls back to the default base.
        var baseUrl = string.IsNullOrWhiteSpace(configuredCloudBaseUrl)
            ? DefaultCloudVerifyBaseUrl
            : configuredCloudBaseUrl.Trim().TrimEnd('/');

        // Fallback: if the configured base is a .local host, use the public Cloud
        // URL so the QR on the receipt is scannable by OTHER people.
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var u)
            && u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            // This only happens when the base parses as an absolute URI; an unparsable configured
            // base is kept as it stands.
            baseUrl = DefaultCloudVerifyBaseUrl;
        }

        // The code is trimmed and percent-escaped so that characters such as a space or a slash
        // stay inside the single path segment.
        return $"{baseUrl}/verify/{Uri.EscapeDataString(verificationCode.Trim())}";
    }

    /// <summary>
    /// Rasterize receipt to Skia→ESC/POS bytes (ESC @, GS v 0 raster, feed, cut).
    /// </summary>
    public static byte[] RenderReceiptToEscPos(EscPosReceiptInput input, int paperWidthMm = 80)
    {
        // Only a null input object is rejected here; the null-ness of individual fields is not
        // checked in this method.
        ArgumentNullException.ThrowIfNull(input);

        // Any width of 58 mm or less maps to 384 dots, and every other value, including 60 or 112,
        // maps to 576 dots.
        var targetWidthDots = paperWidthMm <= 58 ? WidthDots58Mm : WidthDots80Mm;
        using var bitmap = RenderReceiptBitmapWithHarfBuzz(input, targetWidthDots);

        var rasterBody = EncodeBitmapToEscPosGsV0(bitmap);

        using var ms = new MemoryStream();
        // ESC @ resets printer state before the raster data, so earlier modes do not affect the
        // image.
        ms.Write("\x1B@"u8); // ESC @ initialize
        ms.Write(rasterBody);
        // Three lines are fed after the image so the last printed rows clear the cutter before the
        // cut command runs.
        ms.Write([0x1B, 0x64, 0x03]); // ESC d 3
        ms.Write([0x1D, 0x56, 0x42, 0x00]); // GS V B 0

        return ms.ToArray();
    }

    // ──────────────────────────────────────────────────────────────────────────
    // QuestPDF at 203 DPI — HarfBuzz shaping
    // ──────────────────────────────────────────────────────────────────────────

    private static SKBitmap RenderReceiptBitmapWithHarfBuzz(
        EscPosReceiptInput input,
        int targetWidthDots)
    {
        // Page width in points: pixels * 72 / 203
        var widthPoints = targetWidthDots * 72f / ThermalDpi;
        // The scale is clamped to the range 0 to 4, so 7 becomes 4 and -1 becomes 0. For example,
        // with a scale of 2 the divisor is 100, and a minor amount of 12345 prints as "123.45".
        var scale       = Math.Clamp(input.MinorUnitScale, 0, 4);
        var div         = (decimal)Math.Pow(10, scale);

        // A missing issue time falls back to the current UTC time. The format string uses the
        // offset's own clock time, not local time.
        var issuedOffset = input.IssuedAtUtc ?? DateTimeOffset.UtcNow;
        var formattedDate = issuedOffset.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // There are three cases: a reprint with a positive count shows that count, a reprint with
        // a count of zero or less omits it, and a non-reprint gets the original-copy label.
        var watermarkText = input.IsReprint
            ? (input.ReprintCount > 0
                ? $"[ صورة طبق الأصل — إعادة طباعة #{input.ReprintCount} ]"
                : "[ صورة طبق الأصل — إعادة طباعة ]")
            : "[ نسخة أصلية ]";

        byte[]? qrPngBytes = null;
        if (!string.IsNullOrWhiteSpace(input.VerificationCode))
        {
            var url = BuildVerificationUrl(input.VerificationCode, input.CloudBaseUrl);
            // A module is 3 px on 58 mm paper and 4 px otherwise. The layout later scales the
            // image to 45% of the page width.
            qrPngBytes = RenderQrCodePng(url, modulePixel: targetWidthDots <= WidthDots58Mm ? 3 : 4);
        }

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Continuous roll, no page breaks
                page.ContinuousSize(widthPoints);
                page.MarginHorizontal(5f);
                page.MarginVertical(8f);
                page.PageColor(Colors.White);
                // Right-to-left layout puts the first cell of each row on the right, so the
                // description column sits at the right edge.
                page.ContentFromRightToLeft();

                page.DefaultTextStyle(x => x
                    .FontFamily("Segoe UI")
                    .FontSize(targetWidthDots <= WidthDots58Mm ? 8.5f : 10f)
                    .FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    col.Spacing(4f);

                    // Optional tenant logo at top
                    if (input.LogoBytes is { Length: > 16 })
                    {
                        col.Item()
                            .AlignCenter()
                            .Width(widthPoints * 0.45f)
                            .Image(input.LogoBytes);
                    }

                    // Store header
                    col.Item()
                        .AlignCenter()
                        .Text(input.CenterName)
                        .Bold()
                        .FontSize(targetWidthDots <= WidthDots58Mm ? 11f : 13f);

                    col.Item()
                        .AlignCenter()
                        .Text(input.BranchName)
                        .FontSize(9.5f);

                    // Watermark box
                    col.Item()
                        .AlignCenter()
                        .Border(1f)
                        .BorderColor(Colors.Black)
                        .PaddingHorizontal(6f)
                        .PaddingVertical(2f)
                        .Text(watermarkText)
                        .FontSize(8.5f);

                    col.Item().LineHorizontal(1f).LineColor(Colors.Black);

                    // Document meta
                    col.Item()
                        .AlignCenter()
                        .Text($"{input.DocumentKindAr}: {input.DocumentNumber}")
                        .Bold();

                    col.Item()
                        .AlignCenter()
                        .Text($"التاريخ: {formattedDate}")
                        .FontSize(8.5f);

                    if (!string.IsNullOrWhiteSpace(input.CustomerName))
                        col.Item().Text($"العميل: {input.CustomerName}");

                    if (!string.IsNullOrWhiteSpace(input.CustomerPhone))
                        col.Item().Text($"الهاتف: {input.CustomerPhone}");

                    col.Item().LineHorizontal(1f).LineColor(Colors.Black);

                    // Column header row
                    col.Item().Row(row =>
                    {
                        // The 5:2:3 relative widths must match the item rows below so the headers
                        // line up with their columns.
                        row.RelativeItem(5f).Text("الصنف").Bold();
                        row.RelativeItem(2f).AlignCenter().Text("الكمية").Bold();
                        // Under right-to-left content, AlignLeft places the totals at the far edge
                        // of the row.
                        row.RelativeItem(3f).AlignLeft().Text("الإجمالي").Bold();
                    });

                    col.Item().LineHorizontal(0.75f).LineColor(Colors.Black);

                    // Line items
                    foreach (var item in input.Items)
                    {
                        // The quantity prints with up to two decimals and no trailing zeros, so
                        // 2.50 shows as "2.5" and 3 shows as "3".
                        var lineTot = ((decimal)item.TotalPriceMinor / div).ToString($"F{scale}", System.Globalization.CultureInfo.InvariantCulture);
                        var qtyStr  = item.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

                        col.Item().Row(row =>
                        {
                            row.RelativeItem(5f).Text(item.DescriptionAr);
                            row.RelativeItem(2f).AlignCenter().Text(qtyStr);
                            row.RelativeItem(3f).AlignLeft().Text(lineTot);
                        });
                    }

                    col.Item().LineHorizontal(1f).LineColor(Colors.Black);

                    var totalStr = ((decimal)input.TotalAmountMinor / div)
                        .ToString($"F{scale}", System.Globalization.CultureInfo.InvariantCulture);

                    col.Item()
                        .AlignRight()
                        .Text($"الإجمالي: {totalStr} {input.CurrencyCode}")
                        .Bold()
                        .FontSize(11f);

                    // QR code + verification code
                    if (qrPngBytes is not null && !string.IsNullOrWhiteSpace(input.VerificationCode))
                    {
                        col.Item().LineHorizontal(0.75f).LineColor(Colors.Black);
                        col.Item()
                            .AlignCenter()
                            .Width(widthPoints * 0.45f)
                            .Image(qrPngBytes);

                        col.Item()
                            .AlignCenter()
                            .Text($"رمز التحقق: {input.VerificationCode}")
                            .FontSize(8.5f);
                    }

                    // Footer branding
                    col.Item()
                        .AlignCenter()
                        .PaddingTop(4f)
                        .Text("سحابة المبيعات — نظام نقاط البيع والصيانة")
                        .FontSize(8f);
                });
            });
        });

        var imgSettings = new ImageGenerationSettings
        {
            ImageFormat           = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.Best,
            RasterDpi             = ThermalDpi
        };

        // A continuous page has a height that grows with its content, so the first generated image
        // holds the whole receipt.
        var firstPngBytes = doc.GenerateImages(imgSettings).FirstOrDefault()
            ?? throw new InvalidOperationException("Failed to rasterize Arabic ESC/POS receipt.");

        var source = SKBitmap.Decode(firstPngBytes)
            ?? throw new InvalidOperationException("Failed to decode rasterized receipt PNG.");

        try
        {
            // A copy is returned because the source is disposed in the finally block below, even
            // on this path.
            if (source.Width == targetWidthDots)
                return source.Copy();

            // The height is scaled by the same factor as the width and kept at least 1. For
            // example, a 577×1000 source becomes 576×998, since 1000×576/577 ≈ 998.27.
            var targetHeight = Math.Max(1, (int)Math.Round(source.Height * ((double)targetWidthDots / source.Width)));
            var result       = new SKBitmap(targetWidthDots, targetHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(result);
            // The canvas is cleared to white first, so any transparent areas count as white when
            // the image is thresholded later.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, new SKRect(0, 0, targetWidthDots, targetHeight));
            return result;
        }
        finally
        {
            source.Dispose();
        }
    }

    // ──────────────────────────────────────────────────────────────────────────
    // 2D-QR code PNG
    // ──────────────────────────────────────────────────────────────────────────

    private static byte[] RenderQrCodePng(string payload, int modulePixel)
    {
        // The matrix is square, so its first dimension is used for both the row count and the
        // column count.
        var grid = QrCodeMatrixEncoder.EncodeByteModeLevelM(payload, 4);
        var size = grid.GetLength(0);
        using var bitmap = new SKBitmap(size * modulePixel, size * modulePixel, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        // The canvas starts white, so only dark modules need drawing and the light ones are left
        // as they are.
        canvas.Clear(SKColors.White);

        using var black = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
        for (var row = 0; row < size; row++)
        {
            for (var col = 0; col < size; col++)
            {
                if (!grid[row, col]) continue;
                // Each dark module becomes a solid modulePixel-sized square, which keeps the edges
                // sharp for later scaling.
                canvas.DrawRect(col * modulePixel, row * modulePixel, modulePixel, modulePixel, black);
            }
        }

        using var image      = SKImage.FromBitmap(bitmap);
        using var encodedPng = image.Encode(SKEncodedImageFormat.Png, 100);
        return encodedPng.ToArray();
    }

    // ──────────────────────────────────────────────────────────────────────────
    // ESC/POS GS v 0 raster conversion
    // ──────────────────────────────────────────────────────────────────────────

    private static byte[] EncodeBitmapToEscPosGsV0(SKBitmap bitmap)
    {
        var width     = bitmap.Width;
        var height    = bitmap.Height;
        // Rows are padded to whole bytes: 576 dots take 72 bytes, 384 dots take 48 bytes, and a
        // 10-dot width takes 2 bytes.
        var widthBytes = (width + 7) / 8;

        using var ms = new MemoryStream();

        // Each raster block holds at most 255 rows. A 600-row image, for example, is sent as
        // blocks of 255, 255 and 90 rows.
        const int chunkRows = 255;

        for (var startRow = 0; startRow < height; startRow += chunkRows)
        {
            var rows = Math.Min(chunkRows, height - startRow);

            // The GS v 0 header is followed by mode 0 (normal size), then the width in bytes and
            // the row count, each as a little-endian 16-bit value.
            ms.Write([
                0x1D, 0x76, 0x30, 0x00,
                (byte)(widthBytes & 0xFF),
                (byte)((widthBytes >> 8) & 0xFF),
                (byte)(rows & 0xFF),
                (byte)((rows >> 8) & 0xFF)
            ]);

            for (var r = 0; r < rows; r++)
            {
                var y = startRow + r;

                for (var xByte = 0; xByte < widthBytes; xByte++)
                {
                    byte packed = 0;

                    for (var bit = 0; bit < 8; bit++)
                    {
                        var x = xByte * 8 + bit;
                        // Padding bits past the image width stay 0, which prints as white.
                        if (x >= width) continue;

                        var pixel = bitmap.GetPixel(x, y);
                        // Standard luma weights turn a pixel into a brightness from 0 to 255.
                        // White gives 255, and a mid-gray of 128 falls below the threshold and
                        // prints black.
                        var luma  = (0.299 * pixel.Red) + (0.587 * pixel.Green) + (0.114 * pixel.Blue);

                        // Threshold: luma < 140 → black dot (MSB = leftmost)
                        if (luma < 140)
                            packed |= (byte)(0x80 >> bit);
                    }

                    // Bytes are written row by row, left to right, which is the order the GS v 0
                    // command expects for the given width.
                    ms.WriteByte(packed);
                }
            }
        }

        // The returned bytes contain only the raster blocks; the initialize, feed and cut commands
        // are added by the caller.
        return ms.ToArray();
    }
}
