using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Rules;
using Dratelin.Stubs.PrinterStandIn;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// Printing as Program.cs and the bridge compose it: the engine over "Segoe UI" (absent here, so
/// the stand-in falls back to an installed font with Arabic glyphs), the ESC/POS receipt renderer,
/// and the label/A4 service over the printer stand-in. Raster output is read back with the 004
/// codec and scanner, so the checks are on what would reach the paper.
/// </summary>
public sealed class PrintingTests : IDisposable
{
    /// <summary>
    /// Its letters must turn up in the PDF's text maps, and it is also printed on the label.
    /// </summary>
    private const string CustomerName = "أحمد محمود";

    /// <summary>
    /// Only the spooler test creates this folder, which is why Dispose checks that it exists before
    /// deleting.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dratelin-print-" + Guid.NewGuid().ToString("N"));
    private readonly SampleDocumentPrintEngine _engine = new("Segoe UI");

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    /// <summary>
    /// A fixed order whose number, RC-2024-0042, is what the label test scans back out of the
    /// barcode.
    /// </summary>
    private static SampleReceiptDocumentInput CommittedOrder() => new(
        new WorkspaceOrderRowContract(
            Guid.NewGuid(), "RC-2024-0042", Guid.NewGuid(), CustomerName, "01012345678",
            "الشاشة لا تعمل بعد سقوط الهاتف", "SN12345", "RECEIVED", 125050, "مؤكد", "", 1,
            new DateTimeOffset(2025, 3, 4, 10, 30, 0, TimeSpan.Zero)),
        "مركز الواحة للصيانة",
        "فرع المعادي");

    [Theory]
    [InlineData(SamplePrintProfile.A4, "/MediaBox [0 0 595 842]")]
    [InlineData(SamplePrintProfile.A5, "/MediaBox [0 0 420 595]")]
    public void CommittedOrder_RendersAsPdfPage_WithArabicText(SamplePrintProfile profile, string mediaBox)
    {
        var artifact = _engine.RenderCommittedOrder(CommittedOrder(), profile);

        // Latin-1 maps each byte to one character, so the PDF's bytes can be searched as text
        // without loss.
        string pdf = Encoding.Latin1.GetString(artifact.RawBytes);
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains(mediaBox, pdf);
        // The metadata's format is the profile's enum name, and its length is the whole byte
        // array.
        Assert.Equal(("application/pdf", profile.ToString(), artifact.RawBytes.Length), (artifact.Metadata.ContentType, artifact.Metadata.Format, artifact.Metadata.ByteLength));
        // Convert.ToHexString yields upper-case hex, so the metadata is expected in upper case
        // too.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(artifact.RawBytes)), artifact.Metadata.Sha256Hex);
        // The embedded fonts' ToUnicode maps say which characters the page draws.
        string drawn = PdfToUnicodeCharacters(artifact.RawBytes);
        // Only letters are compared, which skips the space in the name.
        Assert.All(CustomerName.Where(char.IsLetter), letter => Assert.Contains(letter, drawn));
    }

    [Theory]
    [InlineData(SamplePrintProfile.Thermal58mm, 58, 384)]
    [InlineData(SamplePrintProfile.Thermal80mm, 80, 576)]
    public void CommittedOrderAndSalesReceipt_RenderAsGsV0Raster_AtPaperWidth(SamplePrintProfile profile, int paperWidthMm, int dots)
    {
        // On thermal profiles the same engine call yields a raster stream, not a PDF.
        var artifact = _engine.RenderCommittedOrder(CommittedOrder(), profile);
        byte[] receipt = EscPosArabicRasterRenderer.RenderReceiptToEscPos(
            new EscPosReceiptInput(
                "مركز الواحة", "فرع المعادي", "INV-77", "فاتورة بيع", "سارة علي", "0100",
                [new EscPosReceiptLineItem("شاحن سريع 20 واط", 2, 15000, 30000)], 30000,
                VerificationCode: "ABC123"),
            paperWidthMm);

        Assert.Equal("application/octet-stream", artifact.Metadata.ContentType);
        // Both ends of the receipt are pinned; the trailing four bytes are the same cut sequence
        // the codec tests expect.
        Assert.Equal([0x1B, 0x40, 0x1D, 0x76, 0x30], receipt[..5]);
        Assert.Equal([0x1D, 0x56, 0x42, 0x00], receipt[^4..]);
        // The engine's order and the renderer's receipt are decoded the same way. Each must be
        // exactly the paper's width in dots, with more than 200 rows and at least one dark dot.
        foreach (bool[,] grid in new[] { artifact.RawBytes, receipt }.Select(b => MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(b)))
        {
            Assert.Equal(dots, grid.GetLength(1));
            Assert.True(grid.GetLength(0) > 200);
            Assert.Contains(true, grid.Cast<bool>());
        }
    }

    [Fact]
    public void QualifiedSnapshot_FallsBackToAvailableProfile_WithScannableBarcodeAndVerificationQr()
    {
        // The verification address is the base with verify/ and the code appended, as the
        // assertion further down checks.
        string url = EscPosArabicRasterRenderer.BuildVerificationUrl("ABC123", "https://receipts.example/");
        // 58mm is requested but not offered, so the engine falls back; the results pin 80mm as the
        // profile it chose.
        var (result, bytes) = _engine.RenderQualifiedSnapshot(new DesktopQualifiedSnapshotPrintRequestContract(
            Guid.NewGuid(), Guid.NewGuid(), DocumentNumber: "INV-77", RequestedProfile: "58mm",
            AvailableProfiles: ["80mm", "A4"], SyncStateCode: "PENDING_LOCAL", QrPayload: url, AmountDisplayAr: "300.00 ج.م"));

        Assert.Equal(("THERMAL_58MM", "THERMAL_80MM", true), (result.RequestedProfile, result.EffectiveProfile, result.FallbackApplied));
        Assert.Contains("إيصال حراري 80 مم", result.FallbackReasonAr);
        // PENDING_LOCAL as the sync state raises the pending-local warning, while printing still
        // succeeds.
        Assert.True(result.HasPendingLocalWarning && result.PrintedSuccessfully);
        Assert.Equal(Convert.ToBase64String(bytes), result.PayloadBase64);
        bool[,] grid = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(bytes);
        Assert.Equal(576, grid.GetLength(1));
        Assert.True(Code128BarcodeEncoder.TryScanGridForCode128(grid, out string? scanned));
        Assert.Equal(("INV-77", "INV-77"), (scanned, result.DecodedBarcodeToken));
        Assert.Equal("https://receipts.example/verify/ABC123", url);
        // The same check with one extra character in the payload must fail, which shows the match
        // depends on the payload rather than on any QR-like pattern.
        Assert.True(ContainsCenteredQr(grid, QrCodeMatrixEncoder.EncodeByteModeLevelM(url, 4)));
        Assert.False(ContainsCenteredQr(grid, QrCodeMatrixEncoder.EncodeByteModeLevelM(url + "X", 4)));
    }

    [Fact]
    public void BarcodeLabels_50x25_ScanBackToTheirValues()
    {
        // The 203 dpi label profile renders a 200 by 400 dot grid carrying the order number as a
        // barcode.
        var orderLabel = _engine.RenderCommittedOrder(CommittedOrder(), SamplePrintProfile.BarcodeLabel203Dpi);
        bool[,] orderGrid = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(orderLabel.RawBytes);
        // The value is padded with spaces; both the scanned value and BarcodeValue come back
        // trimmed.
        var label = BarcodeLabelAndA4PrintService.Render50x25BarcodeLabel(new BarcodeLabelPrintRequest("ملصق جهاز", " DEV-00917 ", CustomerName));
        bool[,] labelGrid = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(label.RawSpoolBytes);

        Assert.Equal((200, 400), (orderGrid.GetLength(0), orderGrid.GetLength(1)));
        Assert.True(Code128BarcodeEncoder.TryScanGridForCode128(orderGrid, out string? orderValue));
        Assert.Equal("RC-2024-0042", orderValue);
        // The grid the service reports equals the one decoded from its spool bytes dot for dot, so
        // encoding loses nothing.
        Assert.Equal(label.DarkGrid.Cast<bool>(), labelGrid.Cast<bool>());
        Assert.True(Code128BarcodeEncoder.TryScanGridForCode128(labelGrid, out string? labelValue));
        Assert.Equal(("DEV-00917", "DEV-00917"), (labelValue, label.BarcodeValue));
    }

    [Fact]
    public void PdfAndLabelJobs_ReachThePrinterWithTheirBytes_AndBadJobsFail()
    {
        var spooler = new FolderPrinterSpoolerStandIn(_dir, ["Office A4", "Label 203"]);
        var service = new BarcodeLabelAndA4PrintService(spooler);
        byte[] pdf = _engine.RenderCommittedOrder(CommittedOrder(), SamplePrintProfile.A4).RawBytes;
        var request = new BarcodeLabelPrintRequest("ملصق جهاز", "DEV-00917");

        var pdfJob = service.PrintA4PdfDocument("Office A4", pdf, "إيصال RC-2024-0042");
        var labelJob = service.PrintBarcodeLabel("Label 203", request);

        Assert.True(pdfJob.Succeeded && labelJob.Succeeded);
        // Job ids grow with each submission.
        Assert.True(labelJob.JobId > pdfJob.JobId);
        Assert.Equal(pdf, JobBytes(pdfJob.JobId));
        Assert.Equal(BarcodeLabelAndA4PrintService.Render50x25BarcodeLabel(request).RawSpoolBytes, JobBytes(labelJob.JobId));

        var unknown = service.PrintBarcodeLabel("No Such Printer", request);
        var notPdf = service.PrintA4PdfDocument("Office A4", [0x50, 0x4B, 0x03, 0x04], "x");
        Assert.False(unknown.Succeeded || notPdf.Succeeded);
        Assert.Equal(13, notPdf.Win32ErrorCode);
        Assert.Matches(@"\p{IsArabic}", unknown.ErrorMessageAr);
        // Only the two successful jobs left files behind.
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void WindowsSpooler_ToAMissingPrinter_FailsWithArabicMessageInsteadOfThrowing()
    {
        // The real spooler, addressed with a random name so that no installed printer can match.
        var spooler = new WindowsPrinterDiscoveryAndSpooler();

        var outcome = spooler.SendRawBytes("Dratelin Missing Printer " + Guid.NewGuid().ToString("N"), [0x1B, 0x40], "probe");

        Assert.False(outcome.Succeeded);
        Assert.NotEqual(0, outcome.Win32ErrorCode);
        Assert.Matches(@"\p{IsArabic}", outcome.ErrorMessageAr);
        // Off Windows, the printer list is expected to be empty.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Empty(spooler.GetInstalledPrinters());
        }
    }

    [Fact]
    public void CashDrawerKick_IsEscP_OnPinTwo()
    {
        Assert.Equal([0x1B, 0x70, 0x00, 0x19, 0xFA], EscPosArabicRasterRenderer.CreateCashDrawerKickBytes());
    }

    /// <summary>
    /// Single throws when no file, or more than one, carries the job id prefix.
    /// </summary>
    private byte[] JobBytes(int jobId) => File.ReadAllBytes(Directory.GetFiles(_dir, $"{jobId}-*").Single());

    /// <summary>
    /// No QR decoder exists in the project, so the printed symbol is compared module by module
    /// with the encoder's matrix, at each scale the engine may pick, centred as the engine draws it.
    /// </summary>
    private static bool ContainsCenteredQr(bool[,] grid, bool[,] qr)
    {
        // n counts the encoder's modules, quiet zone included. For each scale from 1 to 3 the
        // symbol is centred horizontally: with a 576-dot grid, n = 33 and scale 2 give left = (576
        // − 66) / 2 = 255. A negative left means the symbol is wider than the grid, and that scale
        // is skipped.
        int n = qr.GetLength(0), height = grid.GetLength(0), width = grid.GetLength(1);
        for (int scale = 1; scale <= 3; scale++)
        {
            int left = (width - n * scale) / 2;
            // Only the horizontal position is fixed; every vertical offset that keeps the symbol
            // inside the grid is tried.
            for (int top = 0; left >= 0 && top + n * scale <= height; top++)
            {
                bool match = true;
                for (int r = 0; r < n && match; r++)
                {
                    for (int c = 0; c < n && match; c++)
                    {
                        // Each module is sampled at its top-left dot only, not across its whole
                        // scaled block.
                        match = grid[top + r * scale, left + c * scale] == qr[r, c];
                    }
                }

                if (match)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Inflates the PDF's streams and collects the characters its ToUnicode maps name, folded from
    /// Arabic presentation forms back to letters.
    /// </summary>
    private static string PdfToUnicodeCharacters(byte[] pdf)
    {
        string text = Encoding.Latin1.GetString(pdf);
        var characters = new StringBuilder();
        // The lookbehind rejects the stream inside endstream, so each match marks the start of a
        // stream's data.
        foreach (Match stream in Regex.Matches(text, "(?<!end)stream\r?\n"))
        {
            int end = text.IndexOf("endstream", stream.Index + stream.Length, StringComparison.Ordinal);
            string inflated;
            try
            {
                // The data runs from just after the match to the next endstream.
                using var zlib = new ZLibStream(new MemoryStream(pdf, stream.Index + stream.Length, end - stream.Index - stream.Length), CompressionMode.Decompress);
                inflated = new StreamReader(zlib, Encoding.Latin1).ReadToEnd();
            }
            catch (InvalidDataException)
            {
                // Streams that are not zlib data throw here and are skipped.
                continue;
            }

            // The filter tests the whole inflated stream, not the line. Every line of a stream
            // that holds a bfchar or bfrange section is parsed, and all other streams yield
            // nothing.
            foreach (string line in inflated.Split('\n').Where(_ => inflated.Contains("beginbfchar") || inflated.Contains("beginbfrange")))
            {
                int[] codes = Regex.Matches(line, "<([0-9A-Fa-f]{4})>").Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToArray();
                // "<src> <dst>" maps one glyph; "<lo> <hi> <dst>" maps a run to consecutive characters.
                int count = codes.Length == 3 ? codes[1] - codes[0] + 1 : codes.Length == 2 ? 1 : 0;
                for (int i = 0; i < count; i++)
                {
                    // The last code is the destination in both forms; adding i moves past it only
                    // for ranges.
                    characters.Append((char)(codes[^1] + i));
                }
            }
        }

        return characters.ToString().Normalize(NormalizationForm.FormKC);
    }
}
