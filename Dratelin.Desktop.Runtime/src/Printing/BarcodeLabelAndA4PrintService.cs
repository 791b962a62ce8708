/*
 * Renders a barcode label into a SkiaSharp bitmap, packs it as a one-bit raster inside ESC/POS
 * bytes, and sends that or a PDF to a printer through the injected spooler.
 * Render50x25BarcodeLabel is static and does all drawing and packing, and PrintBarcodeLabel only
 * chains it to the spooler. The returned DarkGrid holds the same dark or light decision as each
 * raster bit, so a caller can preview exactly what is spooled. PDF printing skips rendering and
 * only checks the file header before forwarding the bytes.
 */
using Dratelin.Rules;
using SkiaSharp;

namespace Dratelin.Desktop.Runtime.Printing;

public sealed record BarcodeLabelPrintRequest(
    string Title,
    string BarcodeValue,
    string? Line1 = null,
    string? Line2 = null,
    string? Line3 = null,
    int WidthDots = 400,
    int HeightDots = 200);

public sealed record BarcodeLabelRenderResult(
    byte[] RawSpoolBytes,
    bool[,] DarkGrid,
    string BarcodeValue,
    int WidthDots,
    int HeightDots);

public sealed class BarcodeLabelAndA4PrintService
{
    private readonly IWindowsPrinterDiscoveryAndSpooler _spooler;

    public BarcodeLabelAndA4PrintService(IWindowsPrinterDiscoveryAndSpooler spooler)
    {
        _spooler = spooler ?? throw new ArgumentNullException(nameof(spooler));
    }

    public static BarcodeLabelRenderResult Render50x25BarcodeLabel(BarcodeLabelPrintRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.BarcodeValue);

        // Zero or negative sizes fall back to 400 by 200 dots, and the grid is indexed row first,
        // so a pixel at x, y lives in grid[y, x].
        var w = request.WidthDots > 0 ? request.WidthDots : 400;
        var h = request.HeightDots > 0 ? request.HeightDots : 200;
        var grid = new bool[h, w];

        using var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);

        using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 16, 1, 0);
        // Text is right-aligned at w - 12, which leaves a 12-dot right margin. These vertical
        // positions, and the ones below, are fixed dot offsets that do not scale with HeightDots.
        canvas.DrawText(request.Title, w - 12, 22, SKTextAlign.Right, font, textPaint);

        using var smallFont = new SKFont(SKTypeface.Default, 13, 1, 0);

        // Optional lines stack from baseline 40 in 18-dot steps, and a blank line takes no space,
        // so Line2 moves up to 40 when Line1 is empty.
        var y = 40f;
        if (!string.IsNullOrWhiteSpace(request.Line1))
        {
            canvas.DrawText(request.Line1, w - 12, y, SKTextAlign.Right, smallFont, textPaint);
            y += 18;
        }
        if (!string.IsNullOrWhiteSpace(request.Line2))
        {
            canvas.DrawText(request.Line2, w - 12, y, SKTextAlign.Right, smallFont, textPaint);
            y += 18;
        }
        if (!string.IsNullOrWhiteSpace(request.Line3))
        {
            canvas.DrawText(request.Line3, w - 12, y, SKTextAlign.Right, smallFont, textPaint);
        }

        // رسم الباركود بترميز Code 128
        var bits = Code128BarcodeEncoder.EncodeCode128B(request.BarcodeValue.Trim(), quietZone: 10);
        var barcodeMaxWidth = w - 24;
        // Bars get a whole-number width that fits between the two 12-dot margins, and are never
        // narrower than one dot. For w = 400 and 180 modules, 376 / 180 = 2, so the barcode is 360
        // dots wide and starts at x = 20.
        var barWidth = Math.Max(1, barcodeMaxWidth / bits.Length);
        var totalBarcodeWidth = bits.Length * barWidth;
        var startX = (w - totalBarcodeWidth) / 2;

        using var blackPaint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
        
        // رسم أشرطة Code 128B
        for (var i = 0; i < bits.Length; i++)
        {
            if (bits[i])
            {
                var x = startX + i * barWidth;
                // Each set module becomes one bar from y = 105 to 165, and adjacent set modules
                // merge into a wider bar.
                canvas.DrawRect(x, 105, barWidth, 60, blackPaint);
            }
        }

        // رسم النص أسفل الباركود بخط واضح
        using var smallFontBarcode = new SKFont(SKTypeface.Default, 12, 1, 0);
        canvas.DrawText(request.BarcodeValue.Trim(), w / 2f, 186, SKTextAlign.Center, smallFontBarcode, textPaint);

        // استخراج البيانات وتحويلها إلى صورة نقطية خام بأمر ESC/POS (GS v 0) للطابعات الحرارية
        var stride = (w + 7) / 8;
        using var rawStream = new MemoryStream();
        
        // ترويسة أمر الصورة النقطية: العرض بالبايت ثم الارتفاع بالنقاط
        var xL = (byte)(stride & 0xFF);
        // Width in bytes and height in dots are written as a low byte followed by a high byte. For
        // 400 by 200 this gives 50, 0, 200, 0, and values above 65535 lose their upper bits.
        var xH = (byte)((stride >> 8) & 0xFF);
        var yL = (byte)(h & 0xFF);
        var yH = (byte)((h >> 8) & 0xFF);
        rawStream.Write([0x1D, 0x76, 0x30, 0x00, xL, xH, yL, yH]);

        // رسم مصفوفة البت
        for (var row = 0; row < h; row++)
        {
            // Each row is padded to whole bytes. With w = 400 there are 50 bytes per row; with w =
            // 401 there are 51, and the last byte holds one pixel followed by seven zero bits.
            for (var col = 0; col < stride; col++)
            {
                byte b = 0;
                for (var bit = 0; bit < 8; bit++)
                {
                    var x = col * 8 + bit;
                    if (x < w)
                    {
                        var pixel = bitmap.GetPixel(x, row);
                        // Each pixel is reduced to a weighted luminance and thresholded at 140.
                        // White (255) stays blank, while antialiased text edges near mid-grey,
                        // such as 128, print as dark.
                        var luminance = (0.299 * pixel.Red) + (0.587 * pixel.Green) + (0.114 * pixel.Blue);
                        var isDark = luminance < 140;
                        grid[row, x] = isDark;
                        if (isDark)
                        {
                            // Bits are packed most significant first, so the leftmost pixel of
                            // each group of eight sets 0x80 and the eighth sets 0x01.
                            b |= (byte)(0x80 >> bit);
                        }
                    }
                }
                rawStream.WriteByte(b);
            }
        }
        
        // إضافة تنسيقات إنهاء الطباعة (Cut)
        rawStream.Write([0x1D, 0x56, 0x42, 0x00]);

        // BarcodeValue is returned trimmed, matching the value that was encoded and printed under
        // the bars.
        return new BarcodeLabelRenderResult(
            rawStream.ToArray(),
            grid,
            request.BarcodeValue.Trim(),
            w,
            h);
    }

    public PrinterSpoolOutcome PrintBarcodeLabel(string printerName, BarcodeLabelPrintRequest request)
    {
        // The request is validated inside rendering. The job name uses the untrimmed barcode
        // value, and the label bytes go to the spooler with the RAW data type.
        var render = Render50x25BarcodeLabel(request);
        return _spooler.SendRawBytes(
            printerName,
            render.RawSpoolBytes,
            "Barcode Label - " + request.BarcodeValue,
            "RAW");
    }

    public PrinterSpoolOutcome PrintA4PdfDocument(string printerName, byte[] pdfBytes, string documentTitle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentNullException.ThrowIfNull(pdfBytes);

        // Only the leading '%PDF-' signature is checked. Input that is shorter or different is
        // refused with a failure outcome carrying code 13, and it never reaches the spooler.
        if (pdfBytes.Length < 5 || pdfBytes[0] != '%' || pdfBytes[1] != 'P' || pdfBytes[2] != 'D' || pdfBytes[3] != 'F' || pdfBytes[4] != '-')
        {
            return new PrinterSpoolOutcome(false, 0, "محتوى مستند PDF غير صالح للطباعة المكتبية A4.", 13);
        }

        // تمرير بيانات PDF مباشرة إلى الطابعة (RAW)
        return _spooler.SendRawBytes(printerName, pdfBytes, documentTitle, "RAW");
    }
}
