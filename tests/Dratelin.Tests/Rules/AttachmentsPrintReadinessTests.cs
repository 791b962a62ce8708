/*
 * Tests pure rule functions one family at a time: upload screening and WebP checks, the monochrome
 * ESC/POS raster codec, the QR encoder checked against ZXing's decoder, the TLV QR payload, and
 * the pilot and production-readiness rules. Where a format is involved, inputs are built byte by
 * byte: Webp builds RIFF containers and TinyRgbaPng builds a PNG, so each expected value can be
 * traced by hand. ScanQr is internal so other tests can reuse the independent decoder. The pilot
 * tests share one passing metrics baseline and one centre list, and each failure case changes them
 * in one place.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Dratelin.Rules;
using Dratelin.Rules.Sync;
using Xunit;
using ZXing;

namespace Dratelin.Tests.Rules;

public sealed class AttachmentsPrintReadinessTests
{
    /// <summary>
    /// The file name is screened before the bytes: a name ending in .exe is refused even with bytes
    /// other rows accept, and a MIME type with parameters is still caught. The sanitized name drops
    /// any path, characters such as ! and the inner dot, and takes a .webp extension; with no name
    /// it is attachment.webp. A header that starts like the JPEG row but continues differently is
    /// flagged as executable or script.
    /// </summary>
    [Theory]
    [InlineData("89504E470D0A1A0A0000000D", "C:\\fakepath\\صورة جهاز!.PNG", "image/png", true, "PNG", null, "صورة جهاز.webp")]
    [InlineData("FFD8FFE000104A464946", "IMG_1.jpg", null, true, "JPEG", null, "IMG_1.webp")]
    [InlineData("524946462400000057454250", null, null, true, "WEBP", null, "attachment.webp")]
    [InlineData("474946383961", "a.gif", null, true, "GIF", null, "a.webp")]
    [InlineData("", "a.png", null, false, "EMPTY", "ATTACHMENT_EMPTY", "a.webp")]
    [InlineData("89504E470D0A1A0A", "x.png.exe", null, false, "FORBIDDEN_EXTENSION", "UNSUPPORTED_ATTACHMENT_TYPE", "xpng.webp")]
    [InlineData("89504E470D0A1A0A", "a.png", "image/svg+xml; charset=utf-8", false, "FORBIDDEN_MIME", "UNSUPPORTED_ATTACHMENT_TYPE", "a.webp")]
    [InlineData("4D5A9000", "photo.jpg", "image/jpeg", false, "EXECUTABLE_OR_SCRIPT", "UNSUPPORTED_ATTACHMENT_TYPE", "photo.webp")]
    [InlineData("FFD8FFE03C535647", "photo.jpg", null, false, "EXECUTABLE_OR_SCRIPT", "UNSUPPORTED_ATTACHMENT_TYPE", "photo.webp")]
    [InlineData("000102030405", "a.jpg", null, false, "UNKNOWN_BINARY", "UNSUPPORTED_ATTACHMENT_TYPE", "a.webp")]
    public void UploadsAreJudgedByMagicBytesAfterNameAndTypeScreening(
        string hex, string? name, string? contentType, bool allowed, string detected, string? error, string sanitizedName)
    {
        var result = AttachmentMagicByteAndWebpRules.InspectUploadPayload(Convert.FromHexString(hex), name, contentType);

        Assert.Equal((allowed, detected, error, sanitizedName), (result.IsAllowed, result.DetectedFormat, result.ErrorCode, result.SanitizedFileName));
    }

    [Fact]
    public void OversizedUploadIsRejectedBeforeItsBytesAreRead()
    {
        // The buffer is one byte over the limit and all zeros, content that matches no format, so
        // OVERSIZED can only come from the size.
        var result = AttachmentMagicByteAndWebpRules.InspectUploadPayload(new byte[AttachmentMagicByteAndWebpRules.MaxAttachmentUploadBytes + 1], "a.png", null);

        Assert.Equal(("OVERSIZED", "ATTACHMENT_SIZE_EXCEEDED"), (result.DetectedFormat, result.ErrorCode));
    }

    /// <summary>
    /// Builds a RIFF file. The RIFF size counts WEBP plus every chunk header and padded chunk,
    /// while each chunk's own size leaves out its pad byte. A 10-byte VP8X chunk gives a body of 4
    /// + 8 + 10 = 22 and a 30-byte file. Sizes are written in BitConverter's machine byte order,
    /// which is little-endian on the usual x86 and ARM targets.
    /// </summary>
    private static byte[] Webp(params (string Id, byte[] Data)[] chunks)
    {
        var body = new List<byte>("WEBP"u8.ToArray());
        foreach (var (id, data) in chunks)
        {
            body.AddRange(Encoding.ASCII.GetBytes(id));
            body.AddRange(BitConverter.GetBytes((uint)data.Length));
            body.AddRange(data);
            // Odd-length chunks are padded to an even length, as the RIFF layout requires.
            if (data.Length % 2 == 1) body.Add(0);
        }

        return [.. "RIFF"u8.ToArray(), .. BitConverter.GetBytes((uint)body.Count), .. body];
    }

    // VP8X keeps width-1 and height-1 as 24-bit little-endian values: FF 07 00 → 2048, 57 02 00 → 600.
    private static readonly (string, byte[]) Vp8x2048By600 = ("VP8X", [0, 0, 0, 0, 0xFF, 0x07, 0x00, 0x57, 0x02, 0x00]);

    [Theory]
    [InlineData("vp8x", true, 2048, 600, null)]
    [InlineData("vp8l", true, 100, 50, null)]
    [InlineData("exif", false, 2048, 600, "METADATA_CHUNK_DETECTED")]
    [InlineData("too-wide", false, 2049, 600, "WEBP_DIMENSIONS_OUT_OF_RANGE")]
    [InlineData("truncated", false, 0, 0, "TRUNCATED_WEBP_CONTAINER")]
    public void ConvertedWebpMustBeACleanContainerWithinTheSizeLimit(string shape, bool valid, int width, int height, string? error)
    {
        // The truncated case cuts the last two bytes off the 30-byte VP8X file, so the chunk
        // declares more data than remains.
        var bytes = shape switch
        {
            "vp8x" => Webp(Vp8x2048By600),
            // VP8L: 0x2F, then width-1 = 99 in bits 0-13 and height-1 = 49 in bits 14-27 → 0x000C4063.
            "vp8l" => Webp(("VP8L", [0x2F, 0x63, 0x40, 0x0C, 0x00])),
            "exif" => Webp(Vp8x2048By600, ("EXIF", [1, 2, 3])),
            "too-wide" => Webp(("VP8X", [0, 0, 0, 0, 0x00, 0x08, 0x00, 0x57, 0x02, 0x00])),
            _ => Webp(Vp8x2048By600)[..^2],
        };

        var result = AttachmentMagicByteAndWebpRules.ValidateCleanRiffWebp(bytes);

        // A truncated container reports zero width and height.
        Assert.Equal((valid, width, height, error), (result.IsValid, result.WidthPx, result.HeightPx, result.ErrorCode));
        // The sync-side screen checks only the container and metadata chunks, not the dimensions.
        var cleanContainer = shape is not ("exif" or "truncated");
        // Because only the container and metadata chunks are checked, the too-wide file still
        // passes here.
        Assert.Equal(cleanContainer, SyncRules.ValidateCleanWebpBytes(bytes, out var syncError));
        Assert.Equal(cleanContainer, syncError is null);
    }

    [Theory]
    [InlineData(5000, 5000, true, null)]
    [InlineData(8192, 8192, false, "IMAGE_DIMENSIONS_EXCEEDED")]
    [InlineData(0, 10, false, "INVALID_IMAGE_DIMENSIONS")]
    public void SourceImagesStayWithinThePixelBudget(int width, int height, bool ok, string? code)
    {
        // 5000 by 5000 is within the budget and 8192 by 8192 is not; a zero side is invalid rather
        // than too large.
        var (isOk, errorCode, _) = AttachmentMagicByteAndWebpRules.ValidateSourceDimensions(width, height);

        Assert.Equal((ok, code), (isOk, errorCode));
    }

    [Fact]
    public void RasterGridRoundTripsThroughBandedGsV0Commands()
    {
        var grid = new bool[3, 10];
        foreach (var (y, x) in new[] { (0, 0), (0, 9), (1, 4), (2, 5), (2, 6) })
        {
            grid[y, x] = true;
        }

        // A 16-dot width holds 16 / 8 = 2 bytes per row, and maxRowsPerBand 2 splits the 3 rows
        // into bands of 2 and 1.
        var escPos = MonochromeEscPosCodec.EncodeBooleanGridToEscPosGsV0(grid, 16, maxRowsPerBand: 2);

        // ESC @, ESC a 1, two GS v 0 bands (2 rows then 1 row of 2 bytes), three feeds and GS V 66 0.
        Assert.Equal(5 + (8 + 4) + (8 + 2) + 7, escPos.Length);
        // After the five setup bytes comes the first band's GS v 0 header: mode 0, then the width
        // in bytes (2, 0) and the row count (2, 0), each written low byte first.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00, 0x02, 0x00, 0x02, 0x00 }, escPos[..13]);
        // Decoding stitches the bands back into one grid of 3 rows by 16 dots.
        var decoded = MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(escPos);
        Assert.Equal((3, 16), (decoded.GetLength(0), decoded.GetLength(1)));
        for (var y = 0; y < 3; y++)
        {
            for (var x = 0; x < 16; x++)
            {
                // The 10-dot grid is centred: (16 - 10) / 2 = 3 blank dots on the left.
                Assert.Equal(x is >= 3 and < 13 && grid[y, x - 3], decoded[y, x]);
            }
        }

        // A 12-dot width is refused, and 16 zero bytes are rejected as not a raster stream.
        Assert.Throws<ArgumentOutOfRangeException>(() => MonochromeEscPosCodec.EncodeBooleanGridToEscPosGsV0(grid, 12));
        Assert.Throws<InvalidDataException>(() => MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(new byte[16]));
    }

    /// <summary>A 2×2 RGBA PNG: black, white / red, transparent; the second row uses the Sub filter.</summary>
    private static byte[] TinyRgbaPng()
    {
        using var output = new MemoryStream();
        // The standard PNG signature. Each Chunk call writes a big-endian length, the type, the
        // data and four zero bytes in place of the CRC.
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            output.Write(length);
            output.Write(Encoding.ASCII.GetBytes(type));
            output.Write(data);
            output.Write(new byte[4]); // the decoder does not check CRCs
        }

        // 2 by 2 pixels, 8 bits per sample, colour type 6 (RGBA), default compression and filter
        // method, no interlace.
        Chunk("IHDR", [0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, 0]);
        using var zlib = new MemoryStream();
        using (var deflate = new ZLibStream(zlib, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each scanline starts with its filter byte. Row 0 uses filter 0 and stores opaque
            // black, then white. Row 1 uses filter 1 and stores red, then the differences 1, 0, 0,
            // 1 added to the red pixel modulo 256: 255 + 1 = 0, 0, 0, 255 + 1 = 0, which gives
            // transparent black.
            deflate.Write([0, 0, 0, 0, 255, 255, 255, 255, 255, 1, 255, 0, 0, 255, 1, 0, 0, 1]);
        }

        // The compressed scanlines are read only after the ZLibStream is disposed, which writes
        // its final block.
        Chunk("IDAT", zlib.ToArray());
        Chunk("IEND", []);
        return output.ToArray();
    }

    [Fact]
    public void PngLuminanceIsThresholdedIntoCentredEscPosDots()
    {
        var png = TinyRgbaPng();

        // Red is (77 × 255) >> 8 = 76; transparent composites over white to 255.
        var (width, height, luminance) = MonochromeEscPosCodec.DecodePngLuminance(png);
        Assert.Equal((2, 2), (width, height));
        // Row-major order: black, white, red, transparent. Only the first pixel of each row is
        // dark, so only the dot at x = 3 is set and the one at x = 4 stays clear.
        Assert.Equal(new byte[] { 0, 255, 76, 255 }, luminance);
        // Dots darker than 170 are set; the 2-dot image sits at x = 3 of 8, i.e. bit 0x10 in each row.
        Assert.Equal(
            new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x76, 0x30, 0x00, 0x01, 0x00, 0x02, 0x00, 0x10, 0x10, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x42, 0x00 },
            MonochromeEscPosCodec.EncodePngToEscPosGsV0(png, 8));
        // Forty zero bytes are not a PNG, and decoding them throws instead of returning an empty
        // image.
        Assert.Throws<InvalidDataException>(() => MonochromeEscPosCodec.DecodePngLuminance(new byte[40]));
    }

    /// <summary>Reads a quiet-zone-framed module matrix with an independent QR decoder.</summary>
    internal static string ScanQr(bool[,] framed, int quietZone)
    {
        // The quiet zone is cut from both sides: a version 1 symbol framed with 5 gives 31 − 10 =
        // 21 modules.
        var size = framed.GetLength(0) - (2 * quietZone);
        var rows = new bool[size][];
        for (var y = 0; y < size; y++)
        {
            rows[y] = Enumerable.Range(0, size).Select(x => framed[y + quietZone, x + quietZone]).ToArray();
        }

        // Byte-mode text is read as UTF-8, so multibyte characters such as the Arabic seller name
        // survive the round trip.
        var hints = new Dictionary<DecodeHintType, object> { [DecodeHintType.CHARACTER_SET] = "UTF-8" };
        // ZXing's internal decoder takes the module matrix directly and skips image detection, so
        // only the encoding is under test.
        return new ZXing.QrCode.Internal.Decoder().decode(rows, hints).Text;
    }

    [Theory]
    [InlineData(14, 21)]   // version 1, one block
    [InlineData(120, 45)]  // version 7, four blocks and version bits
    [InlineData(911, 113)] // version 24, the capacity limit: 16-bit length field, blocks of two lengths
    public void QrMatrixScansBackToThePayloadAtEveryVersionBand(int length, int modules)
    {
        // Letters A to Z repeat; being ASCII, the character count equals the byte count that the
        // version bands depend on.
        var payload = string.Concat(Enumerable.Range(0, length).Select(i => (char)('A' + (i % 26))));

        var framed = QrCodeMatrixEncoder.EncodeByteModeLevelM(payload, 5);

        // Five quiet-zone modules on each side add 10 to the symbol's width.
        Assert.Equal(modules + 10, framed.GetLength(0));
        Assert.Equal(payload, ScanQr(framed, 5));
    }

    [Fact]
    public void ZatcaQrPayloadSurvivesTheQrSymbolAndRefusesOversizeInput()
    {
        var tlv = ZatcaTlvAndTaxRules.EncodePhase1QrBase64("مؤسسة دراتلين للصيانة", "310122393500003", new DateTimeOffset(2026, 3, 1, 7, 15, 30, TimeSpan.Zero), 1150m, 150m);

        // The spaces around the payload are gone after scanning, so the encoder trims its input.
        var scanned = ScanQr(QrCodeMatrixEncoder.EncodeByteModeLevelM(" " + tlv + " "), QrCodeMatrixEncoder.DefaultQuietZoneModules);

        Assert.Equal(tlv, scanned);
        Assert.True(ZatcaTlvAndTaxRules.TryDecodeTlvQrBase64(scanned, out var decoded));
        Assert.Equal("مؤسسة دراتلين للصيانة", decoded!.SellerName);
        // 456 copies of a two-byte UTF-8 letter make 912 bytes, one over the 911 that fit at
        // version 24. A quiet zone of 3 is refused as well, while 4 and 5 are accepted elsewhere.
        Assert.Throws<ArgumentOutOfRangeException>(() => QrCodeMatrixEncoder.EncodeByteModeLevelM(new string('ب', 456)));
        Assert.Throws<ArgumentOutOfRangeException>(() => QrCodeMatrixEncoder.EncodeByteModeLevelM("x", 3));
    }

    /// <summary>
    /// A baseline where all four metrics pass; each failure case changes one field with a with
    /// expression.
    /// </summary>
    private static readonly PilotMetricsEvaluationInput PassingMetrics = new(95, 99.5, 20, 3, 45, 2, 5, 5, 4, 25, 1.5);

    private static readonly PilotCenterEvaluationItem[] Centers =
    [
        new(1, 120, 60, true, 5000, true, 3000),
        new(2, 90, 80, true, 0, true, 2000),
        new(3, 0, 50, false, 0, true, 0),
    ];

    [Fact]
    public void ReadinessIsGoOnlyWithAllGatesMetricsViabilityAndGuardedExtensions()
    {
        var metrics = ProductionReadinessAndPilotRules.EvaluatePilotMetrics(PassingMetrics);
        // Eight interviews and three witnessed flows: the viability theory drops each by one to
        // make it fail, so these are the passing minimums.
        var viability = ProductionReadinessAndPilotRules.EvaluateMarketPilotViability(new(8, 3, Centers));
        Assert.True(metrics.IsAllMetricsPassed);
        Assert.Equal(new[] { "MET-01", "MET-02", "MET-03", "MET-04" }, metrics.Checks.Select(c => c.MetricCode));
        // Continuation needs a positive fee: centres 1 and 2 count; improvement (60 + 10) / 2 = 35 s, centre 3 has no baseline.
        Assert.Equal((true, 1, 2, 35.0), (viability.IsOverallViable, viability.QualifyingPaidCentersCount, viability.ContinuingCentersCount, viability.AverageIntakeImprovementSeconds));
        CapabilityGateCheck[] gates = [new("P0-01", "العزل", true, "ok"), new("P0-02", "المال", true, "ok")];

        var go = ProductionReadinessAndPilotRules.CalculateProductionReadinessGate(new("RC-1", "v1.0.0", gates, true, metrics, viability));
        // With both gates passed, the flag true, and passing metrics and viability, the decision
        // is go (1) with no blockers.
        Assert.Equal((true, 1, 2, 2, 4, 0), (go.IsProductionReady, go.DecisionValue, go.P0TotalCount, go.P0PassedCount, go.P1ConditionalCount, go.BlockedCount));

        // The no-go input fails three things at once: the second gate, the boolean flag, and the
        // metrics through a 31-second sync delay. The assertions pin three blockers, with the
        // failed gate named first.
        var failingMetrics = ProductionReadinessAndPilotRules.EvaluatePilotMetrics(PassingMetrics with { SyncDelayP95Seconds = 31 });
        var noGo = ProductionReadinessAndPilotRules.CalculateProductionReadinessGate(
            new("RC-2", "v1.0.1", [gates[0], gates[1] with { IsPassed = false }], false, failingMetrics, viability));
        Assert.Equal((false, 0, 1, 0, 3), (noGo.IsProductionReady, noGo.DecisionValue, noGo.P0PassedCount, noGo.P1ConditionalCount, noGo.BlockedCount));
        Assert.Contains("P0-02", noGo.ConditionsOrBlockersAr[0]);
        Assert.Contains("3", noGo.StatementAr);

        // An empty gate list is not ready, yet it counts no blockers.
        var noGates = ProductionReadinessAndPilotRules.CalculateProductionReadinessGate(new("RC-3", "v1", [], true, metrics, viability));
        Assert.Equal((false, 0), (noGates.IsProductionReady, noGates.BlockedCount));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void EachPilotMetricFailsOnItsOwnThreshold(int failing)
    {
        // Each case pushes one metric just past its threshold. The checks are compared by
        // position, so case i must fail check i and pass the other three.
        var input = failing switch
        {
            1 => PassingMetrics with { SetupSuccessRatePercent = 89.9 },
            2 => PassingMetrics with { SyncConflictsPerThousand = 5.1 },
            3 => PassingMetrics with { IntakeToRegistrationP95Seconds = 60.1 },
            _ => PassingMetrics with { FastSearchSecondsP95 = 2.1 },
        };

        var result = ProductionReadinessAndPilotRules.EvaluatePilotMetrics(input);

        Assert.Equal(Enumerable.Range(1, 4).Select(i => i != failing), result.Checks.Select(c => c.IsPassed));
        Assert.False(result.IsAllMetricsPassed);
    }

    [Theory]
    [InlineData("interviews")]
    [InlineData("flows")]
    [InlineData("segments")]
    [InlineData("continuation")]
    public void MarketViabilityNeedsInterviewsFlowsAllSegmentsAndTwoPayingCentres(string missing)
    {
        // Each case breaks one condition: 7 interviews, 2 flows, centres covering only segments 1
        // and 2, or centre 2's continued fee set to zero so fewer centres keep paying.
        var input = missing switch
        {
            "interviews" => new MarketPilotViabilityInput(7, 3, Centers),
            "flows" => new MarketPilotViabilityInput(8, 2, Centers),
            "segments" => new MarketPilotViabilityInput(8, 3, [Centers[0], Centers[0] with { SegmentValue = 2 }, Centers[0] with { SegmentValue = 2 }]),
            _ => new MarketPilotViabilityInput(8, 3, [Centers[0], Centers[1] with { ContinuedMonthlyFeeMinor = 0 }, Centers[2]]),
        };

        var result = ProductionReadinessAndPilotRules.EvaluateMarketPilotViability(input);

        Assert.False(result.IsOverallViable);
        // Only the broken condition is false; the other three still hold.
        Assert.Equal(
            (missing != "interviews", missing != "flows", missing != "segments", missing != "continuation"),
            (result.IsInterviewsCountSufficient, result.IsWitnessedFlowsSufficient, result.IsDiverseSegmentsCovered, result.IsContinuationThresholdMet));
    }
}
