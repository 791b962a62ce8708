/*
 * Turns repair-order receipts and qualified document snapshots into printable byte artifacts:
 * QuestPDF PDFs for A4/A5, and ESC/POS GS v 0 raster streams for 58mm/80mm thermal rolls and
 * 400×200-dot labels. Public entry points check their input, pick a layout from a profile, and
 * return the bytes together with metadata such as length and a SHA-256 hex digest. The thermal and
 * label paths first lay text out with QuestPDF at 203 DPI and rasterize it to PNG. That image is
 * thresholded into a bool dot grid, barcode and QR modules are stamped directly into the grid, and
 * the grid is encoded in bands of at most 256 rows. The snapshot path also resolves the requested
 * profile against the station's available profiles and reads the barcode back from the encoded
 * raster, while the only shared state is the font family and the process-wide QuestPDF settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Dratelin.Contracts.Desktop;
using Dratelin.Rules;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Document print engine: A4/A5 PDF documents, thermal receipts, and barcode labels,
/// all rendered from committed orders or qualified document snapshots.
/// </summary>
public sealed class SampleDocumentPrintEngine
{
    /// <summary>Raster width in dots for a 58mm printer head at 203 DPI.</summary>
    public const int DotsWidth58Mm = 384;

    /// <summary>Raster width in dots for an 80mm printer head at 203 DPI.</summary>
    public const int DotsWidth80Mm = 576;

    /// <summary>Label face width in dots at 203 DPI.</summary>
    public const int LabelWidthDots = 400;

    /// <summary>
    /// Label face height in dots. At 203 DPI, 200 dots is just under one inch, and
    /// RenderLabelEscPos fits the text block, the barcode band and the caption into these rows.
    /// </summary>
    public const int LabelHeightDots = 200;

    /// <summary>
    /// Dot density shared by every raster path. Widths in dots become points via dots × 72 / 203,
    /// and the same value is passed as RasterDpi. So a 384-dot width lays out at about 136.2 points
    /// and rasterizes back to 384 pixels.
    /// </summary>
    private const int ThermalDpi = 203;

    /// <summary>Maximum raster rows per GS v 0 band.</summary>
    private const int MaxRowsPerEscPosBand = 256;

    /// <summary>
    /// Initializes the engine with the primary font family used by every print surface.
    /// </summary>
    /// <param name="primaryFontFamily">
    /// The font family to use; blank values fall back to "Segoe UI".
    /// </param>
    public SampleDocumentPrintEngine(string primaryFontFamily = "Segoe UI")
    {
        // Trims the supplied family so later font lookups see the bare name; null, empty or
        // whitespace input keeps the default.
        PrimaryFontFamily = string.IsNullOrWhiteSpace(primaryFontFamily) ? "Segoe UI" : primaryFontFamily.Trim();
    }

    /// <summary>
    /// Gets the active primary font family applied globally across all print surfaces.
    /// </summary>
    public string PrimaryFontFamily { get; }

    /// <summary>
    /// Renders a committed order in the chosen profile and returns the bytes with metadata. A null
    /// input or order throws ArgumentNullException, and a blank order number throws
    /// InvalidOperationException before any rendering. An enum value outside the five handled
    /// profiles throws ArgumentOutOfRangeException.
    /// </summary>
    public RenderedPrintArtifact RenderCommittedOrder(
        SampleReceiptDocumentInput input,
        SamplePrintProfile profile)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Order);

        // Only orders that already carry a number can be printed; the number appears on every
        // surface and seeds the label barcode.
        if (string.IsNullOrWhiteSpace(input.Order.OrderNumber))
        {
            throw new InvalidOperationException("Cannot print an order without a committed voucher/order number.");
        }

        // Each branch passes the instance font family into a static renderer, so the renderers
        // themselves keep no state between calls.
        return profile switch
        {
            SamplePrintProfile.A4 => RenderPdfArtifact(input, PageSizes.A4, "A4", PrimaryFontFamily),
            SamplePrintProfile.A5 => RenderPdfArtifact(input, PageSizes.A5, "A5", PrimaryFontFamily),
            SamplePrintProfile.Thermal58mm => RenderThermalEscPosArtifact(input, DotsWidth58Mm, "Thermal58mm", PrimaryFontFamily),
            SamplePrintProfile.Thermal80mm => RenderThermalEscPosArtifact(input, DotsWidth80Mm, "Thermal80mm", PrimaryFontFamily),
            SamplePrintProfile.BarcodeLabel203Dpi => RenderCommittedOrderLabelArtifact(input, PrimaryFontFamily),
            _ => throw new ArgumentOutOfRangeException(nameof(profile), profile, "Unsupported print profile.")
        };
    }

    /// <summary>Parses operator-selected profile strings; defaults to 80mm thermal when the token is unknown.</summary>
    public static SamplePrintProfile ParseProfileOrDefault(string? rawFormat) =>
        rawFormat?.Trim().ToUpperInvariant() switch
        {
            "A4" => SamplePrintProfile.A4,
            "A5" => SamplePrintProfile.A5,
            "THERMAL58MM" or "THERMAL_58MM" or "58MM" => SamplePrintProfile.Thermal58mm,
            "THERMAL80MM" or "THERMAL_80MM" or "80MM" or "" => SamplePrintProfile.Thermal80mm,
            "LABEL_203DPI" or "BARCODELABEL203DPI" or "LABEL203DPI" => SamplePrintProfile.BarcodeLabel203Dpi,
            _ => SamplePrintProfile.Thermal80mm
        };

    /// <summary>
    /// Builds a single PDF page of the given size with a header, a key/value table and a footer,
    /// then hashes the produced bytes. The amount and the receipt time are formatted before layout,
    /// so the table only receives ready strings.
    /// </summary>
    private static RenderedPrintArtifact RenderPdfArtifact(
        SampleReceiptDocumentInput input,
        PageSize pageSize,
        string formatName,
        string fontFamily)
    {
        var currency = new CurrencyProfile(input.CurrencyCode, input.MinorUnitScale);
        // The price is held in minor units; wrapping it with the currency code and scale lets
        // FormatMoneyMajor print it in major units with the matching number of decimals.
        string formattedAmount = FormatMoneyMajor(currency.CreateMinor(input.Order.QuotedPriceMinor));
        // The UTC creation time is converted to the display time zone named in the input, for
        // presentation only.
        string formattedCreated = TrustedTimeEvaluator.FormatForDisplayTimeZone(
            input.Order.CreatedAtUtc,
            input.DisplayTimeZoneId);

        byte[] pdfBytes = Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(pageSize);
                    page.Margin(18, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    // Lays content out right to left to match the Arabic labels.
                    page.ContentFromRightToLeft();
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(11).FontColor(Colors.Grey.Darken4));

                    page.Header().Column(col =>
                    {
                        col.Spacing(4);
                        // The mark image is drawn only when more than 16 bytes are present, so a
                        // null or very short array produces a header without an image.
                        if (input.ThermalMarkWebpBytes is { Length: > 16 })
                        {
                            col.Item().AlignRight().Width(40, Unit.Millimetre).Image(input.ThermalMarkWebpBytes);
                        }

                        col.Item().Text(input.CenterName).FontSize(15).Bold();
                        col.Item().Text($"الفرع: {input.BranchName}").FontSize(10).FontColor(Colors.Grey.Darken2);
                        col.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(8);

                        col.Item().Background(Colors.Grey.Lighten4).Padding(10).Row(row =>
                        {
                            row.RelativeItem().Text("إيصال استلام جهاز للصيانة").FontSize(13).Bold();
                            row.AutoItem().Text($"رقم الإيصال: {input.Order.OrderNumber}").FontSize(12).Bold();
                        });

                        // Two-column table: a 120-point label column and a value column taking the
                        // rest of the width. Each AddKeyValueRow call fills both cells of one row.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(120);
                                columns.RelativeColumn();
                            });

                            AddKeyValueRow(table, "اسم العميل", input.Order.CustomerName);
                            AddKeyValueRow(table, "رقم الهاتف", input.Order.CustomerPhone);
                            // A missing serial prints a fixed placeholder instead of leaving the
                            // value cell empty.
                            AddKeyValueRow(
                                table,
                                "الرقم التسلسلي",
                                input.Order.DeviceSerial ?? "غير محدد");
                            AddKeyValueRow(table, "وصف العطل", input.Order.ProblemDescription);
                            AddKeyValueRow(table, "التكلفة المبدئية", $"{formattedAmount} {currency.CurrencyCode}");
                            AddKeyValueRow(table, "حالة القيد", input.Order.ReconciliationStatus);
                            AddKeyValueRow(table, "توقيت الاستلام", formattedCreated);
                        });
                    });

                    page.Footer()
                        .AlignCenter()
                        .Text("مُصدر وموثق رقمياً عبر منصة Dratelin Cloud • dratelin.example")
                        .FontSize(9)
                        .FontColor(Colors.Grey.Darken1);
                });
            })
            .GeneratePdf();

        // The digest covers exactly the returned bytes, as uppercase hexadecimal from
        // Convert.ToHexString, so a consumer can check the payload it receives.
        string sha256 = Convert.ToHexString(SHA256.HashData(pdfBytes));
        // GeneratedAtUtc records the moment the metadata is built, after rendering has finished.
        var artifactMetadata = new DesktopSamplePrintResultContract(
            OrderId: input.Order.OrderId,
            OrderNumber: input.Order.OrderNumber,
            Format: formatName,
            ContentType: "application/pdf",
            ByteLength: pdfBytes.Length,
            Sha256Hex: sha256,
            GeneratedAtUtc: DateTimeOffset.UtcNow
        );

        return new RenderedPrintArtifact(artifactMetadata, pdfBytes);
    }

    /// <summary>
    /// Lays the receipt out on a continuous page as wide as the printer head and rasterizes the
    /// first page to PNG at 203 DPI. It then hands the PNG to the monochrome encoder, which emits
    /// GS v 0 bands of at most 256 rows.
    /// </summary>
    private static RenderedPrintArtifact RenderThermalEscPosArtifact(
        SampleReceiptDocumentInput input,
        int targetDotsWidth,
        string formatName,
        string fontFamily)
    {
        var currency = new CurrencyProfile(input.CurrencyCode, input.MinorUnitScale);
        string formattedAmount = FormatMoneyMajor(currency.CreateMinor(input.Order.QuotedPriceMinor));
        string formattedCreated = TrustedTimeEvaluator.FormatForDisplayTimeZone(
            input.Order.CreatedAtUtc,
            input.DisplayTimeZoneId);

        // Converts dot width to points: 576 dots × 72 / 203 ≈ 204.3 points for 80mm, and 384 dots
        // ≈ 136.2 points for 58mm. Rendering at RasterDpi 203 turns this back into the head width
        // in pixels.
        float widthPoints = targetDotsWidth * 72f / ThermalDpi;

        Document document = Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    // A continuous page takes its height from its content, so the receipt comes
                    // out as one image whatever its length.
                    page.ContinuousSize(widthPoints, 0);
                    page.MarginHorizontal(6, 0);
                    page.MarginVertical(8, 0);
                    page.PageColor(Colors.White);
                    page.ContentFromRightToLeft();
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(9.5f).FontColor(Colors.Black));

                    page.Content().Column(col =>
                    {
                        col.Spacing(4);

                        if (input.ThermalMarkWebpBytes is { Length: > 16 })
                        {
                            // The mark is centred and scaled to 55% of the printable width, for
                            // example about 112.4 points on an 80mm roll.
                            col.Item().AlignCenter().Width(widthPoints * 0.55f).Image(input.ThermalMarkWebpBytes);
                        }

                        col.Item().AlignCenter().Text(input.CenterName).FontSize(11).Bold();
                        col.Item().AlignCenter().Text(input.BranchName).FontSize(9);
                        col.Item().LineHorizontal(1).LineColor(Colors.Black);

                        col.Item().AlignCenter().Text($"إيصال استلام: {input.Order.OrderNumber}").FontSize(10.5f).Bold();
                        col.Item().LineHorizontal(1).LineColor(Colors.Black);

                        col.Item().Text($"العميل: {input.Order.CustomerName}").Bold();
                        col.Item().Text($"الهاتف: {input.Order.CustomerPhone}");
                        // Unlike the PDF, a blank serial omits the line instead of printing a
                        // placeholder.
                        if (!string.IsNullOrWhiteSpace(input.Order.DeviceSerial))
                        {
                            col.Item().Text($"الجهاز: {input.Order.DeviceSerial}");
                        }

                        col.Item().Text($"العطل: {input.Order.ProblemDescription}");
                        col.Item().LineHorizontal(0.75f).LineColor(Colors.Black);

                        col.Item().Text($"التكلفة المبدئية: {formattedAmount} {currency.CurrencyCode}").Bold();
                        col.Item().Text($"الحالة: {input.Order.ReconciliationStatus}").FontSize(8.5f);
                        col.Item().Text($"التوقيت: {formattedCreated}").FontSize(8);
                    });
                });
            });

        // PNG output at 203 DPI makes each pixel correspond to one printer dot.
        var settings = new ImageGenerationSettings
        {
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.Best,
            RasterDpi = ThermalDpi
        };

        // Only the first generated image is used; an empty result throws instead of yielding an
        // empty print job.
        byte[] rasterPng = document.GenerateImages(settings).FirstOrDefault()
            ?? throw new InvalidOperationException("Failed to rasterize thermal receipt image.");

        // The encoder receives the target dot width and the band limit; everything about the byte
        // layout happens there.
        byte[] escPosBytes = PngMonochromeEscPosEncoder.EncodePngToEscPosGsV0(rasterPng, targetDotsWidth, MaxRowsPerEscPosBand);

        string sha256 = Convert.ToHexString(SHA256.HashData(escPosBytes));
        var artifactMetadata = new DesktopSamplePrintResultContract(
            OrderId: input.Order.OrderId,
            OrderNumber: input.Order.OrderNumber,
            Format: formatName,
            ContentType: "application/octet-stream",
            ByteLength: escPosBytes.Length,
            Sha256Hex: sha256,
            GeneratedAtUtc: DateTimeOffset.UtcNow
        );

        return new RenderedPrintArtifact(artifactMetadata, escPosBytes);
    }

    /// <summary>
    /// Builds a 400×200-dot label for a committed order. The order number is the barcode text, and
    /// the order id is the fallback when no printable ASCII remains after normalization.
    /// </summary>
    private static RenderedPrintArtifact RenderCommittedOrderLabelArtifact(
        SampleReceiptDocumentInput input,
        string fontFamily)
    {
        string barcodeValue = NormalizeSafeCode128Value(
            input.Order.OrderNumber,
            input.Order.OrderNumber,
            input.Order.OrderId);

        // Label lines are the centre name, then branch and order number, then customer name, then
        // the serial or, when that is blank, the problem description. No QR payload is passed for
        // committed orders.
        byte[] labelBytes = RenderLabelEscPos(
            input.CenterName,
            $"{input.BranchName} — {input.Order.OrderNumber}",
            input.Order.CustomerName,
            string.IsNullOrWhiteSpace(input.Order.DeviceSerial) ? input.Order.ProblemDescription : input.Order.DeviceSerial,
            barcodeValue,
            null,
            fontFamily);

        string sha256 = Convert.ToHexString(SHA256.HashData(labelBytes));
        var artifactMetadata = new DesktopSamplePrintResultContract(
            OrderId: input.Order.OrderId,
            OrderNumber: input.Order.OrderNumber,
            Format: "BarcodeLabel203Dpi",
            ContentType: "application/octet-stream",
            ByteLength: labelBytes.Length,
            Sha256Hex: sha256,
            GeneratedAtUtc: DateTimeOffset.UtcNow
        );

        return new RenderedPrintArtifact(artifactMetadata, labelBytes);
    }


    #region QuestPDF Configuration

    /// <summary>
    /// Runs once before the type is first used, so the QuestPDF license and system-font settings
    /// are in place before any Document.Create call in this class.
    /// </summary>
    static SampleDocumentPrintEngine()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
        // Lets the configured family be resolved from fonts installed on the machine.
        QuestPDF.Settings.UseSystemFonts = true;
    }
    #endregion

    #region Qualified snapshot printing

    /// <summary>
    /// Appends a bold label cell and a value cell. The table has two columns, so each call fills
    /// exactly one row and keeps labels beside their values.
    /// </summary>
    private static void AddKeyValueRow(
        TableDescriptor table,
        string labelAr,
        string valueText)
    {
        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).Text(labelAr).Bold();
        table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).Text(valueText);
    }

    /// <summary>
    /// Formats major units in invariant culture. Scale 0 uses "#,##0" (1234 → "1,234"); otherwise
    /// it uses N with the scale as decimals (scale 2, 1234.5 → "1,234.50"). Output therefore does
    /// not vary with the station locale.
    /// </summary>
    private static string FormatMoneyMajor(Money money)
    {
        decimal major = money.ToMajor();
        string fmt = money.MinorUnitScale == 0 ? "#,##0" : $"N{money.MinorUnitScale}";
        return major.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders a qualified snapshot and reports what was actually produced. It resolves the profile
    /// against what the station offers, derives the pending-local flag and normalizes the barcode
    /// and QR text. It then renders for the resolved profile and builds the result with the bytes
    /// as Base64, returning the raw bytes alongside.
    /// </summary>
    public (DesktopQualifiedSnapshotPrintResultContract Result, byte[] ArtifactBytes) RenderQualifiedSnapshot(
        DesktopQualifiedSnapshotPrintRequestContract request)
    {
        ArgumentNullException.ThrowIfNull(request);

        (string requestedProfile, string resolvedProfile, bool warningRaised, string? warningAr) =
            ResolveEffectiveProfile(request.RequestedProfile, request.AvailableProfiles);

        // Both spellings of the pending state are accepted, ignoring case; any other value,
        // including null, gives no warning.
        bool hasPendingLocalWarning =
            string.Equals(request.SyncStateCode, "PENDING_LOCAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(request.SyncStateCode, "PendingLocal", StringComparison.OrdinalIgnoreCase);

        string? pendingLocalWarningAr = hasPendingLocalWarning
            ? "إيصال رسمي مسجل محلياً بفرع المركز — يتفعل التوثيق السحابي عبر dratelin.example تلقائياً فور اتصال المحطة"
            : null;

        // Blank barcode text falls back to the document number, then to the snapshot id, so the
        // barcode text is never empty.
        string barcodeValue = NormalizeSafeCode128Value(
            request.BarcodeValue,
            request.DocumentNumber,
            request.SnapshotId);

        string? qrPayload = NormalizeSafeQrPayload(request.QrPayload);

        byte[] bytes;
        string mimeType;
        string formatTag;
        string? effectiveBarcodePayload;

        // Dispatch compares normalized tokens. Any resolved value other than A4, A5, LABEL_203DPI
        // or THERMAL_58MM ends up on the 80mm thermal path.
        if (string.Equals(resolvedProfile, "A4", StringComparison.OrdinalIgnoreCase)
            || string.Equals(resolvedProfile, "A5", StringComparison.OrdinalIgnoreCase))
        {
            PageSize pageSize = string.Equals(resolvedProfile, "A4", StringComparison.OrdinalIgnoreCase)
                ? PageSizes.A4
                : PageSizes.A5;

            bytes = RenderQualifiedPdf(request, hasPendingLocalWarning, pendingLocalWarningAr, barcodeValue, qrPayload, pageSize, PrimaryFontFamily);
            mimeType = "application/pdf";
            formatTag = "PDF";
            // For PDF the reported barcode token is the text that was encoded, since there is no
            // dot grid to scan.
            effectiveBarcodePayload = barcodeValue;
        }
        else if (string.Equals(resolvedProfile, "LABEL_203DPI", StringComparison.OrdinalIgnoreCase))
        {
            // On labels the subtitle falls back to the document number, and the QR payload falls
            // back to the barcode value.
            bytes = RenderLabelEscPos(
                request.BrandDisplayNameAr,
                request.HeaderTitleAr,
                request.SubtitleAr ?? request.DocumentNumber,
                request.AmountDisplayAr,
                barcodeValue,
                qrPayload ?? barcodeValue,
                PrimaryFontFamily);
            mimeType = "application/octet-stream";
            formatTag = "ESC_POS_GSV0";
            // The encoded stream is decoded back into a dot grid and scanned. The reported token
            // is what the printed bars read as, or null when no Code 128 symbol is found.
            effectiveBarcodePayload = Code128BarcodeEncoder.TryScanGridForCode128(
                MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(bytes),
                out string? scanned)
                    ? scanned
                    : null;
        }
        else
        {
            // Only THERMAL_58MM selects 384 dots; every other token reaching this branch uses 576.
            int dotWidth = string.Equals(resolvedProfile, "THERMAL_58MM", StringComparison.OrdinalIgnoreCase)
                ? DotsWidth58Mm
                : DotsWidth80Mm;

            bytes = RenderQualifiedThermalEscPos(
                request,
                hasPendingLocalWarning,
                barcodeValue,
                qrPayload,
                dotWidth,
                PrimaryFontFamily);
            mimeType = "application/octet-stream";
            formatTag = "ESC_POS_GSV0";
            // Same read-back as the label path. On 58mm with a usable QR payload no barcode is
            // stamped, so the scan has no bars to find.
            effectiveBarcodePayload = Code128BarcodeEncoder.TryScanGridForCode128(
                MonochromeEscPosCodec.DecodeEscPosGsV0ToGrid(bytes),
                out string? scanned)
                    ? scanned
                    : null;
        }

        // The delivery outcome comes only from the SimulateTransportFault flag. This method does
        // not send the bytes, and on a simulated fault the bytes are still returned.
        bool transportSucceeded = !request.SimulateTransportFault;
        string ackTag = request.SimulateTransportFault ? "TRANSPORT_FAULT" : "DELIVERED_TO_SPOOLER";
        string? failureReason = request.SimulateTransportFault
            ? "تعذّر تسليم أمر الطباعة إلى الطابعة المحلية؛ النسخة محفوظة ويمكن إعادة المحاولة لاحقاً."
            : null;

        // FallbackApplied and its reason come straight from ResolveEffectiveProfile, and
        // RequestedProfile holds the normalized request rather than the raw string.
        DesktopQualifiedSnapshotPrintResultContract contract = new(
            RequestedProfile: requestedProfile,
            EffectiveProfile: resolvedProfile,
            FallbackApplied: warningRaised,
            FallbackReasonAr: warningAr,
            OutputFormat: formatTag,
            ContentType: mimeType,
            PayloadBase64: Convert.ToBase64String(bytes),
            ByteLength: bytes.Length,
            PrintedSuccessfully: transportSucceeded,
            DeliveryStatusCode: ackTag,
            FaultMessageAr: failureReason,
            HasPendingLocalWarning: hasPendingLocalWarning,
            PendingLocalWarningAr: pendingLocalWarningAr,
            DecodedBarcodeToken: effectiveBarcodePayload,
            ExecutedAtUtc: DateTimeOffset.UtcNow);

        return (contract, bytes);
    }

    /// <summary>
    /// Normalizes the request with PrinterProfileCatalog, using THERMAL_80MM when it cannot be
    /// normalized, and checks it against the normalized available list. Example: request "A4" with
    /// only THERMAL_80MM available. A4 is missing, so the catalog's first compatible fallback (or
    /// the first set entry if none) is used, and a warning naming both profiles is returned.
    /// </summary>
    private static (string Requested, string Resolved, bool WarningRaised, string? WarningAr) ResolveEffectiveProfile(
        string? requestedProfile,
        IReadOnlyList<string>? availableProfiles)
    {
        string effectiveRequested = PrinterProfileCatalog.TryNormalizeProfile(requestedProfile, out string normalizedRequested)
                ? normalizedRequested
                : "THERMAL_80MM";

        // No list, or an empty one, means nothing is known about the station, so the request is
        // kept without a warning.
        if (availableProfiles is null || availableProfiles.Count == 0)
        {
            return (effectiveRequested, effectiveRequested, false, null);
        }

        // Matching ignores case, and entries the catalog cannot normalize are dropped.
        HashSet<string> normalizedAvailable = new(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in availableProfiles)
        {
            if (PrinterProfileCatalog.TryNormalizeProfile(raw, out string normalized))
            {
                normalizedAvailable.Add(normalized);
            }
        }

        // If no listed profile could be normalized, the request is also kept, since there is
        // nothing valid to fall back to.
        if (normalizedAvailable.Count == 0 || normalizedAvailable.Contains(effectiveRequested))
        {
            return (effectiveRequested, effectiveRequested, false, null);
        }

        IReadOnlyList<string> fallbackCandidates = PrinterProfileCatalog.GetCompatibleFallbacks(
            effectiveRequested,
            normalizedAvailable);

        // The catalog's first candidate wins. Without candidates, the first element the HashSet
        // enumerates is taken, and that choice is not tied to the input order.
        string chosenFallback = fallbackCandidates.Count > 0
            ? fallbackCandidates[0]
            : normalizedAvailable.First();

        PrinterProfileSpec requestedSpec = PrinterProfileCatalog.GetSpec(effectiveRequested);
        PrinterProfileSpec fallbackSpec = PrinterProfileCatalog.GetSpec(chosenFallback);

        string warningAr =
            $"تم التحويل التلقائي من ملف الطباعة ({requestedSpec.DisplayNameAr}) إلى ({fallbackSpec.DisplayNameAr}) لعدم توفر الملف المطلوب على المحطة.";

        return (effectiveRequested, chosenFallback, true, warningAr);
    }

    /// <summary>
    /// Produces a QR PNG for the PDF path, or null for a blank payload. Payloads above 240 UTF-8
    /// bytes have their module scale capped at 2 (4 becomes 2), and the scale never drops below 1.
    /// </summary>
    private static byte[]? TryEncodeQrPngSafe(string? qrPayload, int moduleScalePx)
    {
        string? safe = NormalizeSafeQrPayload(qrPayload);
        if (safe is null)
        {
            return null;
        }

        int scale = System.Text.Encoding.UTF8.GetByteCount(safe) > 240
            ? Math.Min(moduleScalePx, 2)
            : moduleScalePx;

        return QrCodeMatrixEncoder.RenderPng1BitSharp(safe, Math.Max(1, scale), 4);
    }

    /// <summary>
    /// Returns the QR module matrix for the thermal path, or null for a blank payload; the caller
    /// treats null as "draw the barcode instead".
    /// </summary>
    private static bool[,]? TryEncodeQrMatrixSafe(string? qrPayload)
    {
        string? safe = NormalizeSafeQrPayload(qrPayload);
        return safe is null ? null : QrCodeMatrixEncoder.EncodeByteModeLevelM(safe, 4);
    }

    /// <summary>
    /// Trims the payload and returns null when it is blank. Text over 911 UTF-8 bytes is cut to its
    /// first 64 characters rather than rejected.
    /// </summary>
    private static string? NormalizeSafeQrPayload(string? qrPayload)
    {
        if (string.IsNullOrWhiteSpace(qrPayload))
        {
            return null;
        }

        string trimmed = qrPayload.Trim();
        return System.Text.Encoding.UTF8.GetByteCount(trimmed) > 911
            ? trimmed[..Math.Min(64, trimmed.Length)]
            : trimmed;
    }

    /// <summary>
    /// Chooses the barcode text from the trimmed raw value, else the trimmed fallback number, else
    /// an empty string. The steps below keep only printable ASCII, substitute an id-based value
    /// when nothing survives, and cap the length.
    /// </summary>
    private static string NormalizeSafeCode128Value(string? rawBarcode, string fallbackDocNumber, Guid? snapshotId)
    {
        string primary = !string.IsNullOrWhiteSpace(rawBarcode) ? rawBarcode.Trim() : fallbackDocNumber?.Trim() ?? string.Empty;

        // Normalize digits and strip anything outside printable ASCII (Code128-B safe subset).
        string normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(primary);
        // The null-conditional turns a null normalizer result into an empty string, which then
        // takes the fallback below.
        string compact = new string(normalized?.Where(ch => ch >= 0x20 && ch <= 0x7E).ToArray() ?? []);

        if (string.IsNullOrWhiteSpace(compact))
        {
            // The N form of a Guid has 32 hex digits, so "DOC-" plus it is 36 characters, and the
            // [..12] slice keeps "DOC-" and the first 8 digits. Without an id, a fixed literal is
            // used.
            compact = snapshotId.HasValue ? $"DOC-{snapshotId.Value:N}"[..12] : "DRATELIN-DOC";
        }

        const int maxCode128Chars = 48;
        // Values longer than 48 characters are truncated, not rejected.
        return compact.Length > maxCode128Chars ? compact[..maxCode128Chars] : compact;
    }

    /// <summary>
    /// Builds one PDF page for a snapshot: an optional pending notice, brand and header, optional
    /// branch phone and address, and the document number. Next come an optional reprint marker,
    /// subtitle and amount, then either the QR image or the barcode with its text, and a footer.
    /// The barcode PNG is rendered up front even when the QR takes its place.
    /// </summary>
    private static byte[] RenderQualifiedPdf(
        DesktopQualifiedSnapshotPrintRequestContract request,
        bool hasPendingLocalWarning,
        string? pendingLocalWarningAr,
        string barcodeValue,
        string? qrPayload,
        PageSize pageSize,
        string fontFamily)
    {
        byte[] barcodePng = Code128BarcodeEncoder.RenderPng1BitSharp(barcodeValue, 64, 2, 10, 6);
        byte[]? qrPng = TryEncodeQrPngSafe(qrPayload, 4);

        return Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(pageSize);
                    page.Margin(14, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    page.ContentFromRightToLeft();
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(10.5f).FontColor(Colors.Grey.Darken4));

                    page.Content().Column(col =>
                    {
                        col.Spacing(8);

                        // Needs both the flag and non-blank text; RenderQualifiedSnapshot supplies
                        // the text only when the flag is set.
                        if (hasPendingLocalWarning && !string.IsNullOrWhiteSpace(pendingLocalWarningAr))
                        {
                            col.Item().Border(0.8f).BorderColor(Colors.Grey.Medium).Background(Colors.Grey.Lighten5).Padding(6)
                                .Text(pendingLocalWarningAr)
                                .FontSize(9)
                                .FontColor(Colors.Grey.Darken3);
                        }

                        col.Item().Text(request.BrandDisplayNameAr).FontSize(15).Bold().FontColor(Colors.Black);
                        col.Item().Text(request.HeaderTitleAr).FontSize(12).SemiBold();
                        if (!string.IsNullOrWhiteSpace(request.BranchPhoneDisplay))
                        {
                            col.Item().Text($"هاتف الفرع: {request.BranchPhoneDisplay}").FontSize(9.5f);
                        }

                        if (!string.IsNullOrWhiteSpace(request.BranchAddressDisplay))
                        {
                            col.Item().Text($"العنوان: {request.BranchAddressDisplay}").FontSize(9.5f);
                        }

                        col.Item().LineHorizontal(1).LineColor(Colors.Grey.Medium);

                        col.Item().Text($"رقم المستند: {request.DocumentNumber}").SemiBold();
                        // A reprint line is added only for reprints, and it includes the reason
                        // when one is given.
                        if (request.IsReprint)
                        {
                            string authorship = string.IsNullOrWhiteSpace(request.ReprintReasonAr)
                                ? "نسخة إعادة طباعة"
                                : $"نسخة إعادة طباعة — السبب: {request.ReprintReasonAr}";
                            col.Item().Text(authorship).FontSize(9.5f).FontColor(Colors.Grey.Darken2);
                        }

                        if (!string.IsNullOrWhiteSpace(request.SubtitleAr))
                        {
                            col.Item().Text(request.SubtitleAr);
                        }

                        if (!string.IsNullOrWhiteSpace(request.AmountDisplayAr))
                        {
                            col.Item().Text($"القيمة: {request.AmountDisplayAr}").FontSize(11.5f).Bold();
                        }

                        // QR and barcode are exclusive here: a usable QR payload replaces the
                        // barcode entirely.
                        if (qrPng is not null)
                        {
                            col.Item().AlignCenter().PaddingTop(6).Width(74).Image(qrPng);
                            col.Item()
                                .ContentFromLeftToRight()
                                .AlignCenter()
                                .Text("https://dratelin.example")
                                .FontSize((float)8.2)
                                .FontColor(Colors.Grey.Darken2);
                        }
                        else
                        {
                            col.Item().AlignCenter().PaddingTop(8).Width(180).Image(barcodePng);
                            col.Item()
                                .ContentFromLeftToRight()
                                .AlignCenter()
                                .Text(barcodeValue)
                                .FontSize(9);
                        }

                        col.Item()
                            .AlignCenter()
                            .PaddingTop(4)
                            .BorderTop(0.6f)
                            .BorderColor(Colors.Grey.Lighten2)
                            .Text("مُصدر وموثق رقمياً عبر منصة Dratelin Cloud • dratelin.example")
                            .FontSize((float)8.2)
                            .FontColor(Colors.Grey.Darken2);
                    });
                });
            })
            .GeneratePdf();
    }

    /// <summary>
    /// Builds the thermal snapshot in two stages. First, QuestPDF renders the text block, which is
    /// thresholded into a dot grid. Then a taller grid is allocated, and the barcode, its caption
    /// and the QR are stamped below the text in dot units before ESC/POS encoding.
    /// </summary>
    private static byte[] RenderQualifiedThermalEscPos(
        DesktopQualifiedSnapshotPrintRequestContract request,
        bool hasPendingLocalWarning,
        string barcodeValue,
        string? qrPayload,
        int targetDotWidth,
        string fontFamily)
    {
        float widthPoints = targetDotWidth * 72f / ThermalDpi;

        // Every generated page is kept; ConvertRasterPagesToGrid stacks them into one grid.
        List<byte[]> rasterPages = Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.ContinuousSize(widthPoints, 0);
                    page.MarginHorizontal(6, 0);
                    page.MarginVertical(8, 0);
                    page.PageColor(Colors.White);
                    page.ContentFromRightToLeft();
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(8.5f).FontColor(Colors.Black));

                    page.Content().Column(col =>
                    {
                        col.Spacing(4);

                        if (hasPendingLocalWarning)
                        {
                            col.Item().Border(0.6f).BorderColor(Colors.Black).Padding(4)
                                .AlignCenter()
                                .Text("إيصال رسمي مسجل محلياً بفرع المركز — يتفعل التوثيق السحابي عبر dratelin.example تلقائياً فور اتصال المحطة")
                                .FontSize(7.5f)
                                .SemiBold();
                        }

                        col.Item().AlignCenter().Text(request.BrandDisplayNameAr).FontSize(10.5f).Bold();
                        col.Item().AlignCenter().Text(request.HeaderTitleAr).FontSize(9.5f).SemiBold();
                        if (!string.IsNullOrWhiteSpace(request.BranchPhoneDisplay))
                        {
                            col.Item().AlignCenter().Text($"هاتف: {request.BranchPhoneDisplay}").FontSize((float)8);
                        }

                        if (!string.IsNullOrWhiteSpace(request.BranchAddressDisplay))
                        {
                            col.Item().AlignCenter().Text(request.BranchAddressDisplay).FontSize((float)7.5);
                        }

                        col.Item().LineHorizontal(0.8f).LineColor(Colors.Black);

                        col.Item().Text($"رقم المستند: {request.DocumentNumber}").SemiBold();
                        if (request.IsReprint)
                        {
                            string marker = string.IsNullOrWhiteSpace(request.ReprintReasonAr)
                                ? "نسخة إعادة طباعة"
                                : $"إعادة طباعة: {request.ReprintReasonAr}";
                            col.Item().Text(marker).FontSize((float)8);
                        }

                        if (!string.IsNullOrWhiteSpace(request.SubtitleAr))
                        {
                            col.Item().Text(request.SubtitleAr).FontSize((float)8);
                        }

                        if (!string.IsNullOrWhiteSpace(request.AmountDisplayAr))
                        {
                            col.Item().LineHorizontal(0.8f).LineColor(Colors.Black);
                            col.Item().Text($"الإجمالي: {request.AmountDisplayAr}").FontSize(10).Bold();
                        }

                        col.Item().PaddingTop(4).LineHorizontal(0.6f).LineColor(Colors.Black);
                        col.Item().AlignCenter().Text("مُصدر وموثق رقمياً عبر منصة Dratelin Cloud • dratelin.example").FontSize((float)7.2);
                    });
                });
            })
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = ThermalDpi })
            .ToList();

        bool[,] grid = ConvertRasterPagesToGrid(rasterPages, targetDotWidth);
        int textGridHeight = grid.GetLength(0);

        bool[,]? qrMatrix = TryEncodeQrMatrixSafe(qrPayload);
        // On 80mm the barcode is always drawn. On 58mm it is drawn only when no QR matrix exists,
        // so narrow rolls carry a single symbol.
        bool useBarcode = targetDotWidth > DotsWidth58Mm || qrMatrix is null;
        bool[] barcodeModules = useBarcode
            ? Code128BarcodeEncoder.EncodeCode128B(barcodeValue, 10)
            : Array.Empty<bool>();
        // Double-width bars are used only when they fit with 16 dots to spare. For example, 250
        // modules need 500 dots, which fits within 576 − 16 = 560 but not within 384 − 16 = 368.
        int moduleWidth = useBarcode && barcodeModules.Length * 2 <= targetDotWidth - 16 ? 2 : 1;

        // The QR scale is the largest whole factor that fits the matrix into width − 20 dots,
        // clamped to 1..3. For example, a 41-module matrix on 576 dots gives 556 / 41 = 13,
        // clamped to 3, for a 123-dot square.
        int qrScale = qrMatrix is not null
            ? Math.Max(1, Math.Min(3, (targetDotWidth - 20) / Math.Max(1, qrMatrix.GetLength(0))))
            : 2;
        // The QR block reserves the scaled size plus 20 rows. The barcode block reserves 96 rows
        // (a 12-row gap, a 56-row band, and the caption starting 58 rows in for up to 24 rows), or
        // 6 rows when there is no barcode.
        int qrBlockHeight = qrMatrix is not null ? qrMatrix.GetLength(0) * qrScale + 20 : 0;
        int barcodeBlockHeight = useBarcode ? 96 : 6;

        int unifiedHeight = textGridHeight + barcodeBlockHeight + qrBlockHeight;

        // Rows below the text start white; CopyGridRows places the text grid at the top.
        bool[,] unified = new bool[unifiedHeight, targetDotWidth];
        CopyGridRows(grid, unified, 0);

        int barcodeTop = textGridHeight + 12;
        if (useBarcode)
        {
            // StampCode128Band clears each of its 56 rows across the full width before drawing
            // bars, so it must run before anything else is placed in those rows.
            StampCode128Band(unified, barcodeModules, barcodeTop, bandHeightPx: 56, moduleWidthPx: moduleWidth);

            byte[] caption = RenderTinyCenteredCaptionPng(barcodeValue, targetDotWidth, fontFamily);
            BlitMonochromePngIntoGrid(caption, unified, destStartX: 0, destStartY: barcodeTop + 58, targetDotWidth, 24);
        }

        if (qrMatrix is not null)
        {
            int qrWidth = qrMatrix.GetLength(0) * qrScale;
            int qrX = Math.Max(0, (targetDotWidth - qrWidth) / 2);
            // With a barcode, the QR starts 86 rows below barcodeTop, just past the caption;
            // otherwise it starts 10 rows below the text.
            int qrTop = useBarcode ? barcodeTop + 86 : textGridHeight + 10;
            // Stamping is skipped if the square would reach the bottom edge. Example with 300 text
            // rows, a barcode and a 123-dot QR: top 398, bottom 521 < 300 + 96 + 143 = 539, so it
            // is drawn.
            if (qrTop + qrWidth < unifiedHeight)
            {
                StampSubGrid(unified, qrMatrix, qrX, qrTop, scale: qrScale);
            }
        }

        // Encodes the composed grid at the target width in bands of at most 256 rows.
        return MonochromeEscPosCodec.EncodeBooleanGridToEscPosGsV0(unified, targetDotWidth, MaxRowsPerEscPosBand);
    }

    /// <summary>
    /// Composes a 400×200-dot label. A 384-dot-wide text block is placed at x 8, y 4 and cropped to
    /// 94 rows. A Code 128 band fills rows 112–165, and the barcode text is centred from row 170
    /// for up to 26 rows, ending before row 196.
    /// </summary>
    private static byte[] RenderLabelEscPos(
        string brandAr,
        string titleAr,
        string subtitleAr,
        string? amountOrWarrantyAr,
        string barcodeValue,
        string? qrPayload,
        string fontFamily)
    {
        bool[,] surface = new bool[LabelHeightDots, LabelWidthDots];

        int usableWidth = DotsWidth58Mm;

        byte[] topBlockPng = RenderLabelTextBlockPng(brandAr, titleAr, subtitleAr, amountOrWarrantyAr, targetWidthDots: usableWidth, fontFamily);
        BlitMonochromePngIntoGrid(topBlockPng, surface, destStartX: 8, destStartY: 4, usableWidth, maxHeightDots: 94);

        bool[] modules = Code128BarcodeEncoder.EncodeCode128B(barcodeValue, 10);
        // Bars are 2 dots wide when the doubled width fits in 384 dots, otherwise 1 dot; the band
        // is centred on the 400-dot face.
        int moduleWidth = modules.Length * 2 <= DotsWidth58Mm ? 2 : 1;
        StampCode128Band(surface, modules, startY: 112, bandHeightPx: 54, moduleWidthPx: moduleWidth);

        // The caption is rendered the full 400 dots wide, so its centring matches that of the
        // barcode band.
        byte[] caption = RenderTinyCenteredCaptionPng(barcodeValue, LabelWidthDots, fontFamily);
        BlitMonochromePngIntoGrid(caption, surface, destStartX: 0, destStartY: 170, LabelWidthDots, 26);

        return MonochromeEscPosCodec.EncodeBooleanGridToEscPosGsV0(surface, LabelWidthDots, MaxRowsPerEscPosBand);
    }

    /// <summary>
    /// Renders the label text lines on a continuous page as wide as targetWidthDots and returns the
    /// first PNG. Blank subtitle or amount lines are omitted, and anything taller than the caller's
    /// crop is lost.
    /// </summary>
    private static byte[] RenderLabelTextBlockPng(
        string brandAr,
        string titleAr,
        string subtitleAr,
        string? amountOrWarrantyAr,
        int targetWidthDots,
        string fontFamily)
    {
        float widthPoints = targetWidthDots * 72f / ThermalDpi;

        return Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.ContinuousSize(widthPoints, 0);
                    page.MarginHorizontal(2, 0);
                    page.MarginVertical(2, 0);
                    page.PageColor(Colors.White);
                    page.ContentFromRightToLeft();
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(7.5f).FontColor(Colors.Black));

                    page.Content().Column(col =>
                    {
                        col.Spacing(1.5f);

                        col.Item().Text(brandAr).FontSize((float)8.5).Bold();
                        col.Item().Text(titleAr).FontSize((float)8).SemiBold();
                        if (!string.IsNullOrWhiteSpace(subtitleAr))
                        {
                            col.Item().Text(subtitleAr).FontSize(7.5f);
                        }

                        if (!string.IsNullOrWhiteSpace(amountOrWarrantyAr))
                        {
                            col.Item().Text(amountOrWarrantyAr).FontSize((float)8).Bold();
                        }
                    });
                });
            })
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = ThermalDpi })
            .First();
    }

    /// <summary>
    /// Renders one centred line of small semibold text across targetWidthDots with no margin, and
    /// returns the first PNG for blitting under a barcode.
    /// </summary>
    private static byte[] RenderTinyCenteredCaptionPng(string text, int targetWidthDots, string fontFamily)
    {
        float widthPoints = targetWidthDots * 72f / ThermalDpi;

        return Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.ContinuousSize(widthPoints, 0);
                    page.Margin(0);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily(fontFamily).FontSize(7).FontColor(Colors.Black));
                    page.Content().AlignCenter().Text(text).SemiBold();
                });
            })
            .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = ThermalDpi })
            .First();
    }

    /// <summary>
    /// Composites PNG pages from QuestPDF continuous layout canvases into one rectangular dot mask.
    /// </summary>
    private static bool[,] ConvertRasterPagesToGrid(List<byte[]> pngPages, int targetWidthDots)
    {
        // Pages are decoded first so the total height is known before the grid is allocated; pages
        // that decode to zero width or height are skipped.
        List<(int Width, int Height, byte[] Luma)> decodedPages = new(pngPages.Count);
        int totalHeight = 0;

        foreach (byte[] png in pngPages)
        {
            (int width, int height, byte[] luma) = PngMonochromeEscPosEncoder.DecodePngLuminance(png);
            if (width <= 0 || height <= 0)
            {
                continue;
            }

            decodedPages.Add((width, height, luma));
            totalHeight += height;
        }

        // With no usable pages, an 8-row blank grid is returned, so the caller still gets a grid
        // of the right width.
        if (totalHeight == 0)
        {
            return new bool[8, targetWidthDots];
        }

        bool[,] composited = new bool[totalHeight, targetWidthDots];
        int yRowCursor = 0;

        foreach ((int width, int height, byte[] luma) in decodedPages)
        {
            // Pages wider than the target are cropped on the right; narrower ones leave the
            // remaining columns white.
            int usableWidth = Math.Min(targetWidthDots, width);
            for (int row = 0; row < height; row++)
            {
                int srcRowStart = row * width;
                for (int dotIndex = 0; dotIndex < usableWidth; dotIndex++)
                {
                    // Luminance below 168 becomes a printed dot, and anything lighter, including
                    // faint antialiased edges, stays white. The luma buffer is read row by row
                    // with a stride equal to the page width.
                    if (luma[srcRowStart + dotIndex] < 168)
                    {
                        composited[yRowCursor + row, dotIndex] = true;
                    }
                }
            }

            // Pages are stacked top to bottom in the order they were generated.
            yRowCursor += height;
        }

        return composited;
    }

    /// <summary>
    /// ORs a thresholded PNG into a grid at an offset: pixels with luminance under 170 set dots,
    /// and nothing is cleared, so existing dots under white pixels survive. The copy is clipped to
    /// the PNG size, the caller's limits and the grid edges, and a PNG that decodes to zero size is
    /// ignored.
    /// </summary>
    private static void BlitMonochromePngIntoGrid(
        byte[] pngBytes,
        bool[,] destGrid,
        int destStartX,
        int destStartY,
        int maxWidthDots,
        int maxHeightDots)
    {
        (int width, int height, byte[] luma) = PngMonochromeEscPosEncoder.DecodePngLuminance(pngBytes);
        if (width <= 0 || height <= 0)
        {
            return;
        }

        int maxY = destGrid.GetLength(0);
        int maxX = destGrid.GetLength(1);

        // Example: a 40-row caption placed at y 170 on a 200-row label with a limit of 26 copies
        // min(40, 26, 30) = 26 rows.
        int copyHeight = Math.Min(Math.Min(height, maxHeightDots), Math.Max(0, maxY - destStartY));
        int copyWidth = Math.Min(Math.Min(width, maxWidthDots), Math.Max(0, maxX - destStartX));

        for (int row = 0; row < copyHeight; row++)
        {
            int srcRowStart = row * width;
            for (int col = 0; col < copyWidth; col++)
            {
                if (luma[srcRowStart + col] < 170)
                {
                    destGrid[destStartY + row, destStartX + col] = true;
                }
            }
        }
    }

    /// <summary>
    /// Copies every cell, false ones included, so destination content in the copied area is
    /// overwritten; rows and columns past the destination are dropped.
    /// </summary>
    private static void CopyGridRows(bool[,] source, bool[,] destination, int destStartY)
    {
        int rows = source.GetLength(0);
        int columns = Math.Min(source.GetLength(1), destination.GetLength(1));

        for (int row = 0; row < rows && destStartY + row < destination.GetLength(0); row++)
        {
            for (int col = 0; col < columns; col++)
            {
                destination[destStartY + row, col] = source[row, col];
            }
        }
    }

    /// <summary>
    /// Draws a horizontally centred Code 128 band where each module is moduleWidthPx dots. For
    /// example, 200 modules at 2 dots span 400 dots starting at (canvas − 400) / 2, or at 0 when
    /// wider than the canvas. Rows outside the grid are skipped.
    /// </summary>
    private static void StampCode128Band(
        bool[,] destGrid,
        bool[] modules,
        int startY,
        int bandHeightPx,
        int moduleWidthPx)
    {
        int maxY = destGrid.GetLength(0);
        int canvasWidth = destGrid.GetLength(1);
        int barcodeWidth = modules.Length * moduleWidthPx;
        int startX = Math.Max(0, (canvasWidth - barcodeWidth) / 2);

        for (int row = 0; row < bandHeightPx; row++)
        {
            int absoluteRow = startY + row;
            if (absoluteRow < 0 || absoluteRow >= maxY)
            {
                continue;
            }

            // Each band row is cleared first, giving white space between bars and across both
            // sides of the symbol.
            for (int col = 0; col < canvasWidth; col++)
            {
                destGrid[absoluteRow, col] = false;
            }

            for (int moduleIndex = 0; moduleIndex < modules.Length; moduleIndex++)
            {
                if (!modules[moduleIndex])
                {
                    continue;
                }

                for (int widthIndex = 0; widthIndex < moduleWidthPx; widthIndex++)
                {
                    int absoluteCol = startX + moduleIndex * moduleWidthPx + widthIndex;
                    if (absoluteCol >= 0 && absoluteCol < canvasWidth)
                    {
                        destGrid[absoluteRow, absoluteCol] = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scales a boolean matrix by an integer factor into the grid. Each true cell becomes a scale ×
    /// scale square at startX + col × scale, startY + row × scale, clipped at the grid edges. False
    /// cells leave the destination unchanged, so the area should already be white.
    /// </summary>
    private static void StampSubGrid(bool[,] destGrid, bool[,] srcGrid, int startX, int startY, int scale)
    {
        int maxY = destGrid.GetLength(0);
        int maxX = destGrid.GetLength(1);

        int srcRows = srcGrid.GetLength(0);
        int srcCols = srcGrid.GetLength(1);

        for (int row = 0; row < srcRows; row++)
        {
            for (int col = 0; col < srcCols; col++)
            {
                if (!srcGrid[row, col])
                {
                    continue;
                }

                for (int dy = 0; dy < scale; dy++)
                {
                    int absoluteRow = startY + row * scale + dy;
                    if (absoluteRow < 0 || absoluteRow >= maxY)
                    {
                        continue;
                    }

                    for (int dx = 0; dx < scale; dx++)
                    {
                        int absoluteCol = startX + col * scale + dx;
                        if (absoluteCol >= 0 && absoluteCol < maxX)
                        {
                            destGrid[absoluteRow, absoluteCol] = true;
                        }
                    }
                }
            }
        }
    }

    #endregion

}
