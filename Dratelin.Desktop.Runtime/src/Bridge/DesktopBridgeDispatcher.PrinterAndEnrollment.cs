/*
 * Handles the bridge messages for station enrollment and printer work. It first loads the saved
 * printer mapping once, then routes each message name to one of these: an enrollment call, a read
 * or update of the mapping, a cash drawer kick, a test print, or a real document print. Every
 * printer choice comes from the current mapping, with a fixed fallback name when the mapped name
 * is blank. Document prints keep a reprint count per document number, in the station store when
 * one exists and also in an in-memory dictionary, and take the count back when the spooler reports
 * failure. Every branch returns an anonymous result object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Printing;

namespace Dratelin.Desktop.Runtime.Bridge;

/// <summary>
/// منسق موزع رسائل جسر الويب المشترك.
/// يقوم باستلام رسائل WebMessage من الـ ViewModels لوكيلات العتاد المحلية والاستدعاءات السحابية.
/// </summary>
public sealed partial class DesktopBridgeDispatcher
{
    /// <summary>
    /// Runs the lazy mapping load before looking at the message name, so every case below reads a
    /// mapping that reflects the store. Unknown names fall to the default rejection rather than
    /// throwing.
    /// </summary>
    private async Task<object?> DispatchPrinterAndEnrollmentOperationsAsync(string messageName, JsonElement payload, CancellationToken ct)
    {
        // The load happens only once per dispatcher instance. Without a station store the flag
        // stays false, and this check repeats on each call without doing any work.
        if (!_printerMappingLoaded && _stationStore is not null)
        {
            var loadedMapping = await _stationStore.LoadPrinterMappingAsync(ct).ConfigureAwait(false);
            // A null result leaves the existing in-memory mapping in place. The flag is still set,
            // so a station with no saved mapping is not asked again on every message.
            if (loadedMapping is not null)
            {
                _printerMapping = loadedMapping;
            }

            _printerMappingLoaded = true;
        }

        switch (messageName)
        {
            case "station.enroll":
            {
                // Each enrollment field is optional in the payload and falls back to a fixed
                // value, so a partial payload still reaches the client rather than being rejected
                // here.
                var cloudBaseUrl = GetOptionalString(payload, "cloudBaseUrl") ?? "https://api.dratelin.example";
                var tenantId = TryParseGuidProperty(payload, "tenantId") ?? Guid.Empty;
                var pairingCode = GetOptionalString(payload, "pairingCode") ?? string.Empty;
                var stationName = GetOptionalString(payload, "stationName") ?? "كاشير المحطة";

                // Without an enrollment client the host reports failure as a normal result instead
                // of throwing. The UI gets the same shape of object either way.
                if (_enrollmentClient is null)
                {
                    return new { success = false, message = "عميل إقران المحطة غير مهيأ في هذا المضيف." };
                }

                var result = await _enrollmentClient.ExecuteEnrollmentAsync(cloudBaseUrl, tenantId, pairingCode, stationName, null, ct).ConfigureAwait(false);
                // The station id is formatted with "D", the hyphenated 36-character form. On
                // failure the client's Arabic error is used when present, and a fixed failure text
                // otherwise.
                return new
                {
                    success = result.Succeeded,
                    stationId = result.StationId.ToString("D"),
                    stationCode = result.StationCode,
                    stationEpoch = result.StationEpoch,
                    message = result.Succeeded ? "تم إقران المحطة بنجاح." : result.ErrorMessageAr ?? "فشل إقران المحطة."
                };
            }

            case "printer.list":
                // Returns the spooler's installed printer list together with the current mapping,
                // so the UI can show the choices and the current selection in one round trip.
                return new { printers = _printerSpooler.GetInstalledPrinters(), mapping = _printerMapping };

            case "printer.getMapping":
                return new { mapping = _printerMapping };

            case "printer.saveMapping":
            {
                // Works as a partial update: any field the payload omits keeps its current mapping
                // value. For example, a payload holding only paperWidthMm 58 changes the width and
                // keeps all three printer names and the drawer setting.
                var receiptPrinter = GetOptionalString(payload, "receiptPrinterName") ?? _printerMapping.ReceiptPrinterName;
                var labelPrinter = GetOptionalString(payload, "labelPrinterName") ?? _printerMapping.LabelPrinterName;
                var a4Printer = GetOptionalString(payload, "a4PrinterName") ?? _printerMapping.A4PrinterName;
                // GetInt32 and GetBoolean throw when the property exists but has the wrong JSON
                // kind, so a width sent as a string fails the whole message.
                var paperWidthMm = payload.TryGetProperty("paperWidthMm", out var widthEl) ? widthEl.GetInt32() : _printerMapping.PaperWidthMm;
                var autoKickDrawer = payload.TryGetProperty("autoKickDrawer", out var kickEl) ? kickEl.GetBoolean() : _printerMapping.AutoKickDrawer;

                _printerMapping = new LocalPrinterMappingContract(receiptPrinter, paperWidthMm, autoKickDrawer, labelPrinter, a4Printer);
                // Setting the flag here stops the lazy load at the top of the method from later
                // replacing this freshly saved mapping with stored data.
                _printerMappingLoaded = true;

                if (_stationStore is not null)
                {
                    // The in-memory mapping is already replaced before this save. If the save
                    // throws, the new mapping still stays in effect for this session.
                    await _stationStore.SavePrinterMappingAsync(_printerMapping, ct).ConfigureAwait(false);
                }

                return new { success = true, mapping = _printerMapping, message = "تم حفظ إعدادات الطابعات بنجاح." };
            }

            case "printer.kickDrawer":
            {
                // The drawer is kicked through the receipt printer. A blank mapped name falls back
                // to the fixed default name.
                var printerName = !string.IsNullOrWhiteSpace(_printerMapping.ReceiptPrinterName)
                    ? _printerMapping.ReceiptPrinterName
                    : "Default-Printer";

                var kickBytes = EscPosArabicRasterRenderer.CreateCashDrawerKickBytes();
                var outcome = _printerSpooler.SendRawBytes(printerName, kickBytes, "Kick Cash Drawer", "RAW");
                return new { success = outcome.Succeeded, jobId = outcome.JobId, message = outcome.Succeeded ? "تم إرسال إشارة فتح درج النقدية بنجاح." : outcome.ErrorMessageAr ?? "تعذر فتح درج النقدية." };
            }

            case "printer.testPage":
            {
                // "drawer", "a4" and "label" are matched case-insensitively. Any other value, or
                // no kind at all, falls through to the thermal receipt test at the end of this
                // case.
                var printKind = GetOptionalString(payload, "kind") ?? "receipt";

                if (string.Equals(printKind, "drawer", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the drawer test is checked by the authorization policy here, and it is
                    // checked under the "printer.kickDrawer" name. The third argument is true when
                    // a station store or session manager exists or when no store is set.
                    // Enrollment counts as false when no enrollment manager is present.
                    var drawerAuth = DesktopBridgeAuthorizationPolicy.Authorize("printer.kickDrawer", payload,
                        _sessionManager,
                        _stationStore is not null || _sessionManager is not null || _store is null,
                        _enrollmentManager?.IsEnrolled ?? false);
                    if (!drawerAuth.Allowed)
                    {
                        // A denied check returns the policy's error code, or a generic
                        // permission-denied code when the policy gives none, and nothing is sent
                        // to the printer.
                        return new { success = false, rejected = true, errorCode = drawerAuth.ErrorCode ?? "BRIDGE_PERMISSION_DENIED", reason = "rejected", messageAr = drawerAuth.MessageAr };
                    }

                    var printerName = !string.IsNullOrWhiteSpace(_printerMapping.ReceiptPrinterName)
                        ? _printerMapping.ReceiptPrinterName
                        : "Default-Printer";

                    var kickBytes = EscPosArabicRasterRenderer.CreateCashDrawerKickBytes();
                    var outcome = _printerSpooler.SendRawBytes(printerName, kickBytes, "Kick Cash Drawer Test", "RAW");
                    return new { success = outcome.Succeeded, message = outcome.Succeeded ? "تم إرسال نبضة فتح الدرج." : outcome.ErrorMessageAr };
                }

                if (string.Equals(printKind, "a4", StringComparison.OrdinalIgnoreCase))
                {
                    // The A4 test uses the mapped A4 printer, with the same blank-name fallback as
                    // the other kinds.
                    var printerName = !string.IsNullOrWhiteSpace(_printerMapping.A4PrinterName)
                        ? _printerMapping.A4PrinterName
                        : "Default-Printer";

                    // توليد مستند اختبار A4 فاخر
                    var sampleOrder = new WorkspaceOrderRowContract(
                        Guid.NewGuid(),
                        "TEST-A4-0001",
                        Guid.Empty,
                        "عميل تجريبي",
                        "01000000000",
                        "اختبار طباعة مستند A4 مكتبي",
                        "SN-TEST",
                        "Received",
                        15000L,
                        "مؤكد",
                        null,
                        1L,
                        DateTimeOffset.UtcNow,
                        null,
                        null,
                        null,
                        null,
                        "IN_BRANCH",
                        "بالفرع",
                        "UNPAID",
                        "غير مسدد",
                        0L,
                        0L,
                        null,
                        null,
                        false,
                        0L,
                        0L);

                    // Wraps the sample order with fixed center, branch, currency and time-zone
                    // values, plus the host's thermal mark image bytes, for the print engine.
                    var printableInput = new SampleReceiptDocumentInput(
                        sampleOrder,
                        CenterName: "مركز الواحة السحابي",
                        BranchName: "الفرع المعتمد",
                        CurrencyCode: "EGP",
                        MinorUnitScale: 2,
                        DisplayTimeZoneId: "Africa/Cairo",
                        ThermalMarkWebpBytes: _thermalMarkWebpBytes);

                    // The order is rendered with the A4 profile, and its raw bytes are handed to
                    // the A4 service's PDF print call under a fixed job title.
                    var artifact = _printEngine.RenderCommittedOrder(printableInput, SamplePrintProfile.A4);
                    var outcome = _labelAndA4Service.PrintA4PdfDocument(printerName, artifact.RawBytes, "A4 Test Page");

                    return new { success = outcome.Succeeded, message = outcome.Succeeded ? "تم إرسال مستند الاختبار المكتبي (A4) إلى الطابعة بنجاح." : outcome.ErrorMessageAr };
                }

                if (string.Equals(printKind, "label", StringComparison.OrdinalIgnoreCase))
                {
                    var printerName = !string.IsNullOrWhiteSpace(_printerMapping.LabelPrinterName)
                        ? _printerMapping.LabelPrinterName
                        : "Default-Printer";

                    var title = "مركز الواحة السحابي";
                    var barcodeValue = "TEST-2611-0001";
                    var line1 = "عميل تجريبي: أحمد محمد";
                    var line2 = "جهاز: Samsung S22 Ultra";
                    // The date is formatted with the invariant culture, so the digits and
                    // separators do not depend on the machine's regional settings.
                    var line3 = "تاريخ الاستلام: " + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                    // Uses the same fixed last two arguments as printer.printLabel, so the test
                    // label matches real label output.
                    var labelRequest = new BarcodeLabelPrintRequest(title, barcodeValue, line1, line2, line3, 400, 200);
                    var outcome = _labelAndA4Service.PrintBarcodeLabel(printerName, labelRequest);

                    return new { success = outcome.Succeeded, message = outcome.Succeeded ? "تم إرسال ملصق الباركود التجريبي إلى الطابعة بنجاح." : outcome.ErrorMessageAr };
                }

                // The receipt test is the default branch for any kind not matched above.
                var receiptPrinterName = !string.IsNullOrWhiteSpace(_printerMapping.ReceiptPrinterName)
                    ? _printerMapping.ReceiptPrinterName
                    : "Default-Printer";

                // جلب رابط السحابة من إعدادات المحطة
                var cloudBaseUrl = _stationStore is not null
                    ? await _stationStore.LoadSettingJsonAsync("cloud_base_url", ct).ConfigureAwait(false)
                    : null;

                var escInput = new EscPosReceiptInput(
                    CenterName: "مركز الواحة السحابي",
                    BranchName: "الفرع التجريبي",
                    DocumentNumber: "TEST-0001",
                    DocumentKindAr: "إيصال اختبار",
                    CustomerName: "عميل تجريبي",
                    CustomerPhone: "01000000000",
                    Items: new[] { new EscPosReceiptLineItem("اختبار طباعة حرارية 80 مم", 1m, 15000, 15000) },
                    TotalAmountMinor: 15000,
                    CurrencyCode: "EGP",
                    MinorUnitScale: 2,
                    IssuedAtUtc: null,
                    VerificationCode: "TEST-VERIFY-1234",
                    IsReprint: false,
                    ReprintCount: 0,
                    LogoBytes: null,
                    CloudBaseUrl: cloudBaseUrl);

                // Rendering takes the mapped paper width, so the test page shows how real receipts
                // will fit the configured paper.
                var escBytes = EscPosArabicRasterRenderer.RenderReceiptToEscPos(escInput, _printerMapping.PaperWidthMm);
                var receiptOutcome = _printerSpooler.SendRawBytes(receiptPrinterName, escBytes, "Receipt Test Page", "RAW");
                return new { success = receiptOutcome.Succeeded, message = receiptOutcome.Succeeded ? "تم إرسال صفحة الاختبار الحرارية إلى الطابعة بنجاح." : receiptOutcome.ErrorMessageAr };
            }

            case "printer.printLabel":
            {
                var printerName = !string.IsNullOrWhiteSpace(_printerMapping.LabelPrinterName)
                    ? _printerMapping.LabelPrinterName
                    : "Default-Printer";

                // Only the title and barcode value have fallbacks. The three text lines pass
                // through as null when absent.
                var title = GetOptionalString(payload, "title") ?? "مركز الواحة السحابي";
                var barcodeValue = GetOptionalString(payload, "barcodeValue") ?? "RO-2611-0001";
                var line1 = GetOptionalString(payload, "line1");
                var line2 = GetOptionalString(payload, "line2");
                var line3 = GetOptionalString(payload, "line3");

                var labelRequest = new BarcodeLabelPrintRequest(title, barcodeValue, line1, line2, line3, 400, 200);
                var outcome = _labelAndA4Service.PrintBarcodeLabel(printerName, labelRequest);

                return new { success = outcome.Succeeded, jobId = outcome.JobId, message = outcome.Succeeded ? "تمت طباعة ملصق الباركود بنجاح." : outcome.ErrorMessageAr };
            }

            case "printer.printDocument":
            {
                // Accepts either a nested "document" object or the fields directly on the payload.
                // A "document" property that is not an object is ignored, and the payload itself
                // is used.
                var doc = payload.TryGetProperty("document", out var docElement) && docElement.ValueKind == JsonValueKind.Object
                    ? docElement
                    : payload;

                var printerName = !string.IsNullOrWhiteSpace(_printerMapping.ReceiptPrinterName)
                    ? _printerMapping.ReceiptPrinterName
                    : "Default-Printer";

                var documentNumber = GetOptionalString(doc, "documentNumber") ?? "DOC-0001";
                var documentKindAr = GetOptionalString(doc, "documentKindAr") ?? "فاتورة مبيعات";
                var customerName = GetOptionalString(doc, "customerName");
                var customerPhone = GetOptionalString(doc, "customerPhone");
                // A missing total counts as zero. A total that is present but not an integer
                // number makes GetInt64 throw.
                var totalAmountMinor = doc.TryGetProperty("totalAmountMinor", out var totalEl) ? totalEl.GetInt64() : 0L;
                var verificationCode = GetOptionalString(doc, "verificationCode") ?? "VERIFY-9999";
                var isCashPayment = doc.TryGetProperty("isCashPayment", out var cashEl) && cashEl.GetBoolean();
                var isReprint = doc.TryGetProperty("isReprint", out var reprintEl) && reprintEl.GetBoolean();

                // 1. تتبع عدد مرات إعادة طباعة المستند لتمييز النسخة الأصلية عن النسخ المعادة
                int reprintCount = 0;
                // With a store, the store decides both the count and whether this print counts as
                // a reprint. The returned flag replaces the caller's isReprint, and the dictionary
                // copy is refreshed to match.
                if (_stationStore is not null)
                {
                    var (permitted, count) = await _stationStore.IncrementOrGetReprintCountAsync(documentNumber, isReprint, ct).ConfigureAwait(false);
                    isReprint = permitted;
                    reprintCount = count;
                    _documentReprintCounts[documentNumber] = reprintCount;
                }
                else
                {
                    // Without a store, any number already recorded marks this print as a reprint,
                    // whatever the caller sent. For example, a first print with isReprint false
                    // records 0; the next call finds 0 and records 1; the one after that records
                    // 2.
                    if (_documentReprintCounts.TryGetValue(documentNumber, out var existingCount))
                    {
                        isReprint = true; // المستند مطبوع من قبل فتُعد هذه الطباعة إعادة طباعة
                        reprintCount = existingCount + 1;
                        _documentReprintCounts[documentNumber] = reprintCount;
                    }
                    else
                    {
                        // A first print that the caller marks as a reprint starts at 1, so the
                        // receipt still shows it as a copy.
                        _documentReprintCounts[documentNumber] = isReprint ? 1 : 0;
                        reprintCount = isReprint ? 1 : 0;
                    }
                }

                // 2. استخراج الأصناف الحقيقية من قائمة العناصر (Items)
                var items = new List<EscPosReceiptLineItem>();
                if (doc.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var itemEl in itemsElement.EnumerateArray())
                    {
                        // A null description and a missing description both become the generic
                        // item text.
                        var desc = itemEl.TryGetProperty("descriptionAr", out var descEl) ? (descEl.GetString() ?? "صنف") : "صنف";
                        var qty = itemEl.TryGetProperty("quantity", out var qtyEl) ? qtyEl.GetDecimal() : 1m;
                        // A missing unit price or row total falls back to the whole document
                        // total. For example, an item with only a quantity of 2 on a 15000 total
                        // prints 15000 as both its unit price and its row total.
                        var unitPrice = itemEl.TryGetProperty("unitPriceMinor", out var unitEl) ? unitEl.GetInt64() : totalAmountMinor;
                        var rowTotal = itemEl.TryGetProperty("totalPriceMinor", out var rowEl) ? rowEl.GetInt64() : totalAmountMinor;
                        items.Add(new EscPosReceiptLineItem(desc, qty, unitPrice, rowTotal));
                    }
                }

                // An empty or missing items array still yields one line carrying the full total,
                // so every receipt has at least one item row.
                if (items.Count == 0)
                {
                    items.Add(new EscPosReceiptLineItem("صنف مبيعات / صيانة", 1m, totalAmountMinor, totalAmountMinor));
                }

                // جلب رابط السحابة من إعدادات المحطة
                var cloudBaseUrl = _stationStore is not null
                    ? await _stationStore.LoadSettingJsonAsync("cloud_base_url", ct).ConfigureAwait(false)
                    : null;

                var escInput = new EscPosReceiptInput(
                    CenterName: "مركز الواحة السحابي",
                    BranchName: "الفرع المعتمد",
                    DocumentNumber: documentNumber,
                    DocumentKindAr: documentKindAr,
                    CustomerName: customerName,
                    CustomerPhone: customerPhone,
                    Items: items,
                    TotalAmountMinor: totalAmountMinor,
                    CurrencyCode: "EGP",
                    MinorUnitScale: 2,
                    IssuedAtUtc: null,
                    VerificationCode: verificationCode,
                    IsReprint: isReprint,
                    ReprintCount: reprintCount,
                    LogoBytes: null,
                    CloudBaseUrl: cloudBaseUrl);

                // Renders the receipt with the mapped paper width. The spool job is named from the
                // document kind and number, so each job can be found in the queue.
                var escBytes = EscPosArabicRasterRenderer.RenderReceiptToEscPos(escInput, _printerMapping.PaperWidthMm);

                var outcome = _printerSpooler.SendRawBytes(printerName, escBytes, documentKindAr + " - " + documentNumber, "RAW");
                if (!outcome.Succeeded)
                {
                    // Nothing was printed, so the count raised above is given back for the retry.
                    if (_stationStore is not null)
                    {
                        // Receives the count that was just recorded. This store call runs before
                        // the in-memory rollback below.
                        await _stationStore.UndoReprintCountAsync(documentNumber, reprintCount, ct).ConfigureAwait(false);
                    }

                    // Steps the dictionary back by one when the count was positive. For example, a
                    // failed second print at count 1 returns to 0, while a failed first print at
                    // count 0 drops the entry, so the next attempt is treated as a first print
                    // again.
                    if (reprintCount > 0)
                    {
                        _documentReprintCounts[documentNumber] = reprintCount - 1;
                    }
                    else
                    {
                        _documentReprintCounts.Remove(documentNumber);
                    }

                    // The response still reports the reprint count and flag computed for this
                    // attempt, not the rolled-back values.
                    return new { success = false, status = "warning", printed = false, reprintCount, permitted = isReprint, message = "تعذر الاتصال بطابعة الإيصالات، تم حفظ المستند بأمان — يمكنك إعادة المحاولة أو اختيار طابعة بديلة." };
                }

                // The drawer opens only after a successful print, for cash payments, when the
                // mapping enables auto-kick. The kick's outcome is not checked and does not change
                // the result.
                if (isCashPayment && _printerMapping.AutoKickDrawer)
                {
                    var kickBytes = EscPosArabicRasterRenderer.CreateCashDrawerKickBytes();
                    _printerSpooler.SendRawBytes(printerName, kickBytes, "Auto Cash Drawer Kick", "RAW");
                }

                return new { success = true, status = "committed", printed = true, reprintCount, permitted = isReprint, message = isReprint ? "تمت إعادة طباعة المستند بنجاح." : "تمت طباعة المستند بنجاح." };
            }

            default:
                // Unrecognized message names are rejected with a fixed error code rather than
                // raising an exception.
                return new { success = false, rejected = true, errorCode = "BRIDGE_COMMAND_NOT_ALLOWED", reason = "rejected", messageAr = "أمر الجسر غير معروف أو غير مدعوم." };
        }
    }
}
