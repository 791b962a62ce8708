/*
 * Runs a minimized two-session self-check of the desktop station and writes the result as an
 * indented JSON report. Run starts a WPF application whose startup handler does the checks; after
 * the application exits, Run writes the report and removes any temporary workspace it created.
 * Session one opens the encrypted store and a main window, fills and submits the intake form
 * through injected scripts, reads facts from the DOM and sends a bridge message from a foreign
 * origin. Session two reopens the same database, waits for the saved voucher, counts the pending
 * queue and renders the order in four print profiles.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Dratelin.Contracts.Desktop;
using Dratelin.Desktop.Host.Runtime;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;

namespace Dratelin.Desktop.Host;

internal static class SpikeSelfVerificationRunner
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returns 0 when every check passed and 2 otherwise, including when an exception stopped the
    /// checks; the report file is written in both cases.
    /// </summary>
    public static int Run(string reportJsonPath, string? customStationDataDir)
    {
        var hostRoot = AppContext.BaseDirectory;
        var uiAssetsDir = Path.Combine(hostRoot, "ui-assets");
        // Without a custom directory each run gets a new folder named dratelin-spike-verify- plus
        // 32 hex digits under the temp path, so separate runs do not share a database.
        var stationDataDir = string.IsNullOrWhiteSpace(customStationDataDir)
            ? Path.Combine(Path.GetTempPath(), $"dratelin-spike-verify-{Guid.NewGuid():N}")
            : Path.GetFullPath(customStationDataDir);
        // Only a generated workspace is deleted afterwards; a directory supplied by the caller is
        // left in place.
        var ownsWorkspace = string.IsNullOrWhiteSpace(customStationDataDir);

        Directory.CreateDirectory(stationDataDir);

        // Explicit shutdown keeps the application running after the first session's window closes
        // and before the second opens; only the Shutdown call in the startup handler ends app.Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        DesktopSpikeVerificationReportContract? finalReport = null;

        // This async lambda is an event handler; the finally below is what ends the dispatcher
        // loop, so every path through the checks must reach it.
        app.Startup += async (_, _) =>
        {
            try
            {
                finalReport = await ExecuteTwoSessionSpikeProofAsync(uiAssetsDir, stationDataDir);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure report with empty or zero fields plus the
                // exception message, so the caller still gets a report file.
                finalReport = new DesktopSpikeVerificationReportContract(
                    Succeeded: false,
                    OperatingSystemVersion: RuntimeInformation.OSDescription,
                    DotNetVersion: RuntimeInformation.FrameworkDescription,
                    WebView2RuntimeVersion: WebView2RuntimeProbe.DetectEvergreenRuntime().BrowserVersion ?? "unavailable",
                    SqlCipherJournalMode: string.Empty,
                    LoadedDocumentOrigin: string.Empty,
                    DocumentLang: string.Empty,
                    DocumentDir: string.Empty,
                    WorkspaceMounted: false,
                    FontAwesomeLoaded: false,
                    SkipLinkPresent: false,
                    NormalizedArabicBarcodeSample: string.Empty,
                    SavedVoucherNumber: string.Empty,
                    PendingQueueCountAfterReopen: 0,
                    SamplePdfA4Bytes: 0,
                    SamplePdfA5Bytes: 0,
                    SampleEscPos58Bytes: 0,
                    SampleEscPos80Bytes: 0,
                    UntrustedBridgeRejected: false,
                    FailureDetail: ex.Message);
            }
            finally
            {
                // Exit code 0 requires Succeeded to be true; a null or failed report gives 2, and
                // app.Run returns this value.
                app.Shutdown(finalReport?.Succeeded == true ? 0 : 2);
            }
        };

        var exitCode = app.Run();
        // GetDirectoryName gives null for a root path, and then no folder is created.
        var reportDirectory = Path.GetDirectoryName(Path.GetFullPath(reportJsonPath));
        if (!string.IsNullOrWhiteSpace(reportDirectory))
        {
            Directory.CreateDirectory(reportDirectory);
        }

        File.WriteAllText(reportJsonPath, JsonSerializer.Serialize(finalReport, JsonOptions));

        // Deletion runs only after the report is written; any error during it is ignored and
        // leaves the folder behind.
        if (ownsWorkspace && Directory.Exists(stationDataDir))
        {
            try { Directory.Delete(stationDataDir, recursive: true); }
            catch { /* best-effort local station-data cleanup after report emission */ }
        }

        return exitCode;
    }

    /// <summary>
    /// Throws when a session step cannot continue; assertion mismatches instead produce a report
    /// with Succeeded set to false.
    /// </summary>
    private static async Task<DesktopSpikeVerificationReportContract> ExecuteTwoSessionSpikeProofAsync(
        string uiAssetsDir,
        string stationDataDir)
    {
        var probe = WebView2RuntimeProbe.DetectEvergreenRuntime();
        if (!probe.IsAvailable)
        {
            throw new InvalidOperationException("WebView2 Evergreen Runtime is not installed on this Windows host.");
        }

        var securityRoot = Path.Combine(stationDataDir, "security");
        var dbRoot = Path.Combine(stationDataDir, "sqlcipher");
        Directory.CreateDirectory(dbRoot);
        var dbPath = Path.Combine(dbRoot, "station-spike.db");

        // Uses a salt that differs from the constructor default, so these key blobs are bound to
        // their own entropy.
        var secretProtector = new Security.DpapiDesktopSecretProtector("dratelin-spike-verify-entropy-v1");
        var keyManager = new DesktopStationKeyMaterialManager(securityRoot, secretProtector);
        var keysSession1 = keyManager.LoadOrCreateKeys();
        var printEngine = new SampleDocumentPrintEngine("Segoe UI");

        // Session 1: create station-data workspace, submit an intake order, close app
        var store1 = new SqlCipherSpikeWorkspaceStore(
            dbPath,
            keysSession1.SqlCipherKey,
            keysSession1.TrustedTimeHmacKey);
        // Declared outside the try so that session two and the final report can read what session
        // one found.
        string savedVoucherNumber;
        string journalMode;
        string docOrigin;
        string docLang;
        string docDir;
        bool workspaceMounted;
        bool fontAwesomeLoaded;
        bool skipLinkPresent;
        string normalizedBarcode;
        bool untrustedBridgeRejected;

        try
        {
            var window1 = new MainWindow(
                new DesktopStationHostConfiguration(uiAssetsDir, stationDataDir, DevToolsEnabled: true),
                store1,
                printEngine)
            {
                ShowActivated = false,
                WindowState = WindowState.Minimized
            };
            window1.Show();
            try
            {
                // WaitAsync throws a TimeoutException after 20 seconds; a false result stops
                // session one with the exception below.
                if (!await window1.InitialNavigationCompleted.WaitAsync(TimeSpan.FromSeconds(20)))
                {
                    throw new InvalidOperationException("Initial WebView2 navigation to virtual host failed.");
                }
                // Read straight from the store and only reported; the success check does not use
                // it.
                journalMode = await store1.QueryJournalModeAsync();
                var firstSessionInspect = await WaitForWorkspaceMountAndInspectAsync(window1);
                docOrigin = firstSessionInspect.Origin;
                docLang = firstSessionInspect.Lang;
                docDir = firstSessionInspect.Dir;
                workspaceMounted = firstSessionInspect.Mounted;
                fontAwesomeLoaded = firstSessionInspect.FontAwesomeReady;
                skipLinkPresent = firstSessionInspect.SkipLinkPresent;
                normalizedBarcode = firstSessionInspect.NormalizedBarcode;
                savedVoucherNumber = firstSessionInspect.SavedVoucher;

                // The payload names the trusted virtual-host origin, but the sender origin passed
                // below is foreign, so the expected rejection must come from the sender origin.
                var bridgeRejectPayload = """
                {"schemaVersion":"1.0","channel":"dratelin.operations.bridge","purpose":"workspace.query","origin":"https://app.dratelin.local","correlationId":"c1","messageName":"shell.load","payload":{}}
                """;
                var untrustedBridgeOutcome = await window1.BridgeDispatcher.HandleIncomingMessageAsync(
                    bridgeRejectPayload,
                    "https://evil.example");
                // Counts as rejected only when Accepted is false and the code is exactly
                // BRIDGE_UNTRUSTED_ORIGIN; any other rejection code fails the check.
                untrustedBridgeRejected = untrustedBridgeOutcome.Accepted is false
                    && string.Equals(untrustedBridgeOutcome.RejectionCode, "BRIDGE_UNTRUSTED_ORIGIN", StringComparison.Ordinal);
            }
            finally
            {
                // Closing in finally runs even when a check throws, and the store is disposed only
                // after the window is gone, so the database is released before session two reopens
                // it.
                window1.Close();
            }
        }
        finally
        {
            store1.Dispose();
        }

        // Session 2: reopen same SQLCipher db + identical keys — order and queue must survive
        var keysSession2 = keyManager.LoadOrCreateKeys();
        var thermalMarkPath = Path.Combine(uiAssetsDir, "assets", "brand", "thermal-mark-384w.webp");
        // If the thermal mark image is missing, null is passed to the receipt input.
        byte[]? thermalMarkBytes = File.Exists(thermalMarkPath)
            ? await File.ReadAllBytesAsync(thermalMarkPath)
            : null;

        // The store1 variable is reused for the second store; the outer finally disposes this one.
        store1 = new SqlCipherSpikeWorkspaceStore(
            dbPath,
            keysSession2.SqlCipherKey,
            keysSession2.TrustedTimeHmacKey);
        int pendingAfterReopen;
        try
        {
            var window2 = new MainWindow(
                new DesktopStationHostConfiguration(uiAssetsDir, stationDataDir, DevToolsEnabled: true),
                store1,
                printEngine)
            {
                ShowActivated = false,
                WindowState = WindowState.Minimized
            };
            window2.Show();
            try
            {
                if (!await window2.InitialNavigationCompleted.WaitAsync(TimeSpan.FromSeconds(20)))
                {
                    throw new InvalidOperationException("Second session WebView2 navigation failed.");
                }

                // Waits for the session-one voucher to be shown again from stored data; if it does
                // not appear, the run ends with an exception rather than a failed assertion.
                if (!await WaitForReopenedOrderInDomAsync(window2, savedVoucherNumber))
                {
                    throw new InvalidOperationException(
                        $"Saved voucher '{savedVoucherNumber}' did not reappear in DOM after reopen.");
                }

                // Expected to be exactly 1, namely the single intake order submitted in session
                // one.
                pendingAfterReopen = (await store1.ListPendingQueueAsync()).Count;

                var shell = await store1.LoadShellStateAsync();
                // Finds the order by its exact number among the recent orders in the stored shell
                // state.
                var order = shell.RecentOrders.FirstOrDefault(o => o.OrderNumber == savedVoucherNumber)
                            ?? throw new InvalidOperationException("Committed order snapshot missing after reopen.");

                var receiptInput = new SampleReceiptDocumentInput(
                    order,
                    shell.CenterName,
                    shell.SelectedBranchName,
                    shell.CurrencyCode,
                    shell.MinorUnitScale,
                    "Africa/Cairo",
                    ThermalMarkWebpBytes: thermalMarkBytes);
                // Only the byte length of each rendering is kept; all four profiles use the same
                // input.
                var thermal80Bytes = printEngine.RenderCommittedOrder(receiptInput, SamplePrintProfile.Thermal80mm).RawBytes.Length;
                var pdfA4Bytes = printEngine.RenderCommittedOrder(receiptInput, SamplePrintProfile.A4).RawBytes.Length;
                var pdfA5Bytes = printEngine.RenderCommittedOrder(receiptInput, SamplePrintProfile.A5).RawBytes.Length;
                var thermal58Bytes = printEngine.RenderCommittedOrder(receiptInput, SamplePrintProfile.Thermal58mm).RawBytes.Length;

                // Byte thresholds only confirm each profile produced a non-trivial document: over
                // 500 bytes for thermal 80 mm and A4, over 200 for A5 and thermal 58 mm.
                var succeeded = workspaceMounted && fontAwesomeLoaded && skipLinkPresent
                               && string.Equals(docOrigin, "https://app.dratelin.local", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(docLang, "ar", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(docDir, "rtl", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(normalizedBarcode, "R3-01428", StringComparison.Ordinal)
                               && savedVoucherNumber.StartsWith("BR1-S1E1-", StringComparison.Ordinal)
                               && pendingAfterReopen == 1
                               && thermal80Bytes > 500 && pdfA4Bytes > 500 && pdfA5Bytes > 200 && thermal58Bytes > 200
                               && untrustedBridgeRejected;

                // On a mismatch FailureDetail does not say which assertion failed; compare the
                // individual fields against the criteria above.
                return new DesktopSpikeVerificationReportContract(
                    Succeeded: succeeded,
                    OperatingSystemVersion: RuntimeInformation.OSDescription,
                    DotNetVersion: RuntimeInformation.FrameworkDescription,
                    WebView2RuntimeVersion: probe.BrowserVersion ?? string.Empty,
                    SqlCipherJournalMode: journalMode,
                    LoadedDocumentOrigin: docOrigin,
                    DocumentLang: docLang,
                    DocumentDir: docDir,
                    WorkspaceMounted: workspaceMounted,
                    FontAwesomeLoaded: fontAwesomeLoaded,
                    SkipLinkPresent: skipLinkPresent,
                    NormalizedArabicBarcodeSample: normalizedBarcode,
                    SavedVoucherNumber: savedVoucherNumber,
                    PendingQueueCountAfterReopen: pendingAfterReopen,
                    SamplePdfA4Bytes: pdfA4Bytes,
                    SamplePdfA5Bytes: pdfA5Bytes,
                    SampleEscPos58Bytes: EscPosPosBytes(thermal58Bytes),
                    SampleEscPos80Bytes: thermal80Bytes,
                    UntrustedBridgeRejected: untrustedBridgeRejected,
                    FailureDetail: succeeded ? null : "One or more spike verification assertions did not match expected criteria.");
            }
            finally
            {
                window2.Close();
            }
        }
        finally
        {
            store1.Dispose();
        }
    }

    private static int EscPosPosBytes(int value)
    {
        return value;
    }

    /// <summary>
    /// NormalizedBarcode and SavedVoucher come from the form script and the voucher scan; the other
    /// fields come from the final inspection.
    /// </summary>
    private sealed record DomInspectionSnapshot(
        string Origin,
        string Lang,
        string Dir,
        bool Mounted,
        bool FontAwesomeReady,
        bool SkipLinkPresent,
        string NormalizedBarcode,
        string SavedVoucher);

    /// <summary>
    /// The order of steps matters: wait for mount, load fonts, fill and submit the form, poll for
    /// the voucher, press print, then inspect, each relying on the page state left by the one
    /// before.
    /// </summary>
    private static async Task<DomInspectionSnapshot> WaitForWorkspaceMountAndInspectAsync(MainWindow window)
    {
        var core = window.InnerWebView.CoreWebView2;
        // Up to 60 polls 150 ms apart, about 9 seconds plus script time; if the page never mounts,
        // the method goes on and the inspection records what it finds.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var mountedCheck = await core.ExecuteScriptAsync(
                "Boolean(document.querySelector('[data-dratelin-workspace-root=\"true\"]')?.dataset.dratelinMounted === 'true' && document.querySelector('[data-intake-form=\"true\"]'))");
            // ExecuteScriptAsync returns the result in JSON form, so a true boolean arrives as the
            // text true.
            if (string.Equals(mountedCheck, "true", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            await Task.Delay(150);
        }

        // Asks the browser to load the icon font for one glyph before the computed-style check
        // later on.
        await core.ExecuteScriptAsync("document.fonts.load('900 16px \"Font Awesome 6 Free\"', '\\uf015')");
        await core.ExecuteScriptAsync("document.fonts.ready");

        // Each field gets focus, a value, and bubbling input and change events so page listeners
        // run as if the value were typed; the value returned is the barcode field's value after
        // those listeners, which must equal R3-01428, and a missing field returns an empty string.
        var normalizedRaw = await core.ExecuteScriptAsync(
            """
            (() => {
              const setVal = (id, val) => {
                const el = document.getElementById(id);
                if (!el) return '';
                el.focus();
                el.value = val;
                el.dispatchEvent(new Event('input', { bubbles: true }));
                el.dispatchEvent(new Event('change', { bubbles: true }));
                return el.value;
              };
              const normalizedBarcode = setVal('rc-workspace-barcode', 'ق٣-٠١٤٢٨');
              setVal('rc-intake-customer-name', 'سمير وائل');
              setVal('rc-intake-customer-phone', '٠١٠٠٠٠٠٠٠٠٠');
              setVal('rc-intake-problem', 'تغيير بطارية وفحص مسار الشحن');
              setVal('rc-intake-serial', 'ق٣-٠١٤٢٨');
              setVal('rc-intake-price', '٣٥٠.٠٠');
              const form = document.querySelector('[data-intake-form="true"]');
              form?.dispatchEvent(new Event('submit', { bubbles: true, cancelable: true }));
              return normalizedBarcode;
            })()
            """);
        var normalizedBarcode = JsonSerializer.Deserialize<string>(normalizedRaw) ?? string.Empty;

        var savedVoucher = string.Empty;
        // Polls the visible text for a voucher such as BR1-S1E1-00042: BR, digits, -S, digits, E,
        // digits, a dash and five digits; after 60 empty tries the empty string is kept.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var bodyRaw = await core.ExecuteScriptAsync(
                """
                (() => {
                  const text = document.body.innerText || '';
                  const m = text.match(/BR\d+-S\d+E\d+-\d{5}/);
                  return m ? m[0] : '';
                })()
                """);
            savedVoucher = JsonSerializer.Deserialize<string>(bodyRaw) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(savedVoucher))
            {
                break;
            }

            await Task.Delay(150);
        }

        // Clicks print only when the button exists and is enabled; the 250 ms pause gives the
        // click time to act before the inspection.
        await core.ExecuteScriptAsync(
            """
            (() => {
              const printBtn = document.querySelector('[data-action-dock-id="document.print"]');
              if (printBtn && !printBtn.disabled) {
                printBtn.click();
              }
            })()
            """);
        await Task.Delay(250);

        // JSON.stringify produces a string that ExecuteScriptAsync encodes again, so it is decoded
        // to text first and then parsed as a document.
        var inspectRaw = await core.ExecuteScriptAsync(
            """
            JSON.stringify({
              origin: window.location.origin,
              lang: document.documentElement.lang,
              dir: document.documentElement.dir,
              mounted: document.querySelector('[data-dratelin-workspace-root="true"]')?.dataset.dratelinMounted === 'true',
              skipLinkPresent: Boolean(document.querySelector('a.rc-skip-link')),
              fontAwesomeReady: (() => {
                const icon = document.querySelector('[data-icon-key] .rc-icon-glyph');
                if (!icon) return false;
                const ff = window.getComputedStyle(icon).fontFamily || '';
                return ff.includes('Font Awesome 6 Free') && document.documentElement.getAttribute('data-font-fallback') !== 'true';
              })()
            })
            """);
        // The {} fallback has no properties, so GetProperty would throw KeyNotFoundException,
        // which Run turns into a failure report.
        var serializedInspect = JsonSerializer.Deserialize<string>(inspectRaw) ?? "{}";
        using var doc = JsonDocument.Parse(serializedInspect);
        var root = doc.RootElement;

        return new DomInspectionSnapshot(
            Origin: root.GetProperty("origin").GetString() ?? string.Empty,
            Lang: root.GetProperty("lang").GetString() ?? string.Empty,
            Dir: root.GetProperty("dir").GetString() ?? string.Empty,
            Mounted: root.GetProperty("mounted").GetBoolean(),
            FontAwesomeReady: root.GetProperty("fontAwesomeReady").GetBoolean(),
            SkipLinkPresent: root.GetProperty("skipLinkPresent").GetBoolean(),
            NormalizedBarcode: normalizedBarcode,
            SavedVoucher: savedVoucher);
    }

    /// <summary>
    /// Returns true once the page shows both the expected voucher text and the pending-queue list,
    /// or false after 60 polls 150 ms apart.
    /// </summary>
    private static async Task<bool> WaitForReopenedOrderInDomAsync(MainWindow window, string expectedVoucher)
    {
        var core = window.InnerWebView.CoreWebView2;
        // Serializing produces a quoted, escaped JavaScript string literal, so the voucher goes
        // into the script as data; the $$ raw string keeps single braces literal.
        var voucherLiteral = JsonSerializer.Serialize(expectedVoucher ?? string.Empty);
        for (var attempt = 0; attempt < 60; attempt++)
        {
            var reopenedRaw = await core.ExecuteScriptAsync(
                $$"""
                (() => {
                  const bodyText = document.body.innerText || '';
                  const hasQueueCard = Boolean(document.querySelector('[data-local-pending-list="true"]'));
                  return bodyText.includes({{voucherLiteral}}) && hasQueueCard;
                })()
                """);
            if (string.Equals(reopenedRaw, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            await Task.Delay(150);
        }

        return false;
    }
}
