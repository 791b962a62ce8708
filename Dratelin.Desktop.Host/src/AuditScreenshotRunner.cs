/*
 * Renders the desktop workspace in an off-screen-sized WPF window and writes two PNG screenshots,
 * one at 1440×900 and one at 1280×800. Run creates a throwaway data directory and a WPF
 * Application whose Startup handler drives CaptureBothAsync, then returns the exit code that
 * handler chose. CaptureBothAsync builds key material and a store inside the temp directory, opens
 * MainWindow, and waits for the first navigation and for the page to report it is mounted. It then
 * calls SaveCompositeFrameAsync once per size. Each frame combines a hand-drawn caption bar and
 * optional status strip with a WebView2 preview image of the page.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Dratelin.Desktop.Host.Security;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;

namespace Dratelin.Desktop.Host;

internal static class AuditScreenshotRunner
{
    /// <summary>
    /// Returns the value passed to Shutdown: 0 when both captures succeed, 2 when any step throws.
    /// </summary>
    public static int Run(string out1440Path, string out1280Path)
    {
        var baseDir = AppContext.BaseDirectory;
        var uiAssetsDir = Path.Combine(baseDir, "ui-assets");
        // A fresh GUID suffix per run keeps each run's keys and database apart from those of other
        // runs.
        var stationDataDir = Path.Combine(Path.GetTempPath(), $"dratelin-desktop-shot-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stationDataDir);

        // Explicit shutdown mode stops the app from exiting when the capture window closes; the
        // Startup handler ends it with its own exit code.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var succeeded = false;
        // The handler runs on the dispatcher thread once app.Run starts the message loop. The
        // finally block guarantees Shutdown is reached, since app.Run would otherwise never
        // return.
        app.Startup += async (_, _) =>
        {
            try
            {
                await CaptureBothAsync(uiAssetsDir, stationDataDir, out1440Path, out1280Path);
                succeeded = true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[DESKTOP-AUDIT-ERROR] {ex}");
                succeeded = false;
            }
            finally
            {
                app.Shutdown(succeeded ? 0 : 2);
            }
        };

        // Blocks until the Startup handler calls Shutdown and returns that call's argument.
        var exitCode = app.Run();
        try
        {
            // Cleanup runs only after the loop exits, when the store and window are already
            // disposed and closed. A delete failure is swallowed and leaves the exit code
            // unchanged.
            if (Directory.Exists(stationDataDir))
            {
                Directory.Delete(stationDataDir, recursive: true);
            }
        }
        catch
        {
            // best-effort temp cleanup
        }

        return exitCode;
    }

    private static async Task CaptureBothAsync(string uiAssetsDir, string stationDataDir, string out1440Path, string out1280Path)
    {
        var securityDir = Path.Combine(stationDataDir, "security");
        var databaseDir = Path.Combine(stationDataDir, "sqlcipher");
        Directory.CreateDirectory(databaseDir);
        var databasePath = Path.Combine(databaseDir, "station-audit.db");

        var protector = new DpapiDesktopSecretProtector("dratelin-desktop-audit-shot-v1");
        // The security directory sits under the per-run temp directory and is deleted with it
        // after the run.
        var keyManager = new DesktopStationKeyMaterialManager(securityDir, protector);
        var unwrapped = keyManager.LoadOrCreateKeys();

        // The store stays open through both frames and is disposed when this method returns, after
        // the window has closed.
        using var store = new SqlCipherSpikeWorkspaceStore(
            databasePath,
            unwrapped.SqlCipherKey,
            unwrapped.TrustedTimeHmacKey);

        var host = new DesktopStationHostConfiguration(uiAssetsDir, stationDataDir, DevToolsEnabled: true);
        var printEngine = new SampleDocumentPrintEngine("Segoe UI");
        // Manual placement at the origin with a fixed 1440×900 size matches the first frame.
        // ShowActivated false keeps the window from taking focus when shown.
        var win = new MainWindow(host, store, printEngine)
        {
            ShowActivated = false,
            SkipWorkAreaClamp = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0,
            Top = 0,
            Width = 1440,
            Height = 900,
        };

        win.Show();
        try
        {
            // The awaited value is false when the first navigation reports failure, and WaitAsync
            // throws a TimeoutException after 25 seconds. Either way, Run's handler logs the error
            // and exits with 2.
            if (!await win.InitialNavigationCompleted.WaitAsync(TimeSpan.FromSeconds(25)))
            {
                throw new InvalidOperationException("WebView2 initial navigation failed in audit capture.");
            }

            await WaitForUiReadyAsync(win);
            await SaveCompositeFrameAsync(win, out1440Path, 1440, 900);

            // Shrinking the window first, then raising resize and pausing, lets the page reflow
            // before SaveCompositeFrameAsync sets the same size again.
            await win.Dispatcher.InvokeAsync(() =>
            {
                win.Width = 1280;
                win.Height = 800;
                win.UpdateLayout();
            });

            await win.InnerWebView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'));");
            await Task.Delay(400);
            await SaveCompositeFrameAsync(win, out1280Path, 1280, 800);
        }
        finally
        {
            win.Close();
        }
    }

    /// <summary>
    /// Polls up to 60 times at 150 ms intervals, about 9 seconds, for a mounted workspace root and
    /// the shell element. If they never appear, it falls through without error and the capture
    /// proceeds anyway.
    /// </summary>
    private static async Task WaitForUiReadyAsync(MainWindow win)
    {
        var core = win.InnerWebView.CoreWebView2;
        const int maxAttempts = 60;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var result = await core.ExecuteScriptAsync(
                "Boolean(document.querySelector('[data-dratelin-workspace-root=\"true\"]')?.dataset.dratelinMounted === 'true' && document.querySelector('.rc-workspace-shell'))");
            // ExecuteScriptAsync returns the script result as JSON, so a true boolean arrives as
            // the text true.
            if (string.Equals(result, "true", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            await Task.Delay(150);
        }

        // The fixed 350 ms delay after this script gives fonts and layout extra time to settle
        // before capture.
        await core.ExecuteScriptAsync("document.fonts.ready");
        await Task.Delay(350);
    }

    private static async Task SaveCompositeFrameAsync(MainWindow win, string outPath, int targetWidth, int targetHeight)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var visStatusStrip = win.Dispatcher.Invoke(() => win.HostStatusStripElementVisible);

        // The caption is 38 px, the status strip is at least 34 px when visible, and the web area
        // gets the rest, never under 300. With a visible strip 30 px tall, statusH is 34, so webH
        // is 900-38-34 = 828 at 900 and 728 at 800.
        var captionH = 38;
        var statusH = visStatusStrip
            ? Math.Max(34, (int)Math.Ceiling(win.HostStatusStripActualHeight))
            : 0;
        var webH = Math.Max(300, targetHeight - captionH - statusH);

        await win.Dispatcher.InvokeAsync(() =>
        {
            win.Width = targetWidth;
            win.Height = targetHeight;

            win.WorkspaceWebViewElement.Width = targetWidth;
            win.WorkspaceWebViewElement.Height = webH;
            win.UpdateLayout();
        });

        await win.InnerWebView.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('resize'));");
        await Task.Delay(350);

        using var webPngStream = new MemoryStream();
        await win.InnerWebView.CoreWebView2.CapturePreviewAsync(
            Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,
            webPngStream);
        // The stream is rewound so the decoder reads the PNG from its start.
        webPngStream.Position = 0;

        // OnLoad decodes the whole image immediately, so the frame no longer reads from the memory
        // stream.
        var webFrame = BitmapDecoder
            .Create(webPngStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames[0];

        // PixelsPerDip is passed to each FormattedText so the text is shaped for the window's DPI.
        var dpi = VisualTreeHelper.GetDpi(win);
        var dpiScale = dpi.PixelsPerDip;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var bgColor = (Color)ColorConverter.ConvertFromString("#FAF8F5");
            var borderColor = (Color)ColorConverter.ConvertFromString("#E7E2DC");
            var maroonColor = (Color)ColorConverter.ConvertFromString("#881337");
            var inkColor = (Color)ColorConverter.ConvertFromString("#141115");
            var mutedColor = (Color)ColorConverter.ConvertFromString("#57534E");

            // Draw order matters: background first, then bars and text, and the web image last,
            // filling only the area below the bars.
            dc.DrawRectangle(new SolidColorBrush(bgColor), null, new Rect(0, 0, targetWidth, targetHeight));

            dc.DrawRectangle(new SolidColorBrush(bgColor), null, new Rect(0, 0, targetWidth, captionH));
            dc.DrawLine(new Pen(new SolidColorBrush(borderColor), 1), new System.Windows.Point(0, captionH), new System.Windows.Point(targetWidth, captionH));

            var inactiveButtonsText = new FormattedText("─   □   ✕", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, new SolidColorBrush(mutedColor), dpiScale);
            dc.DrawText(inactiveButtonsText, new System.Windows.Point(16, (captionH - inactiveButtonsText.Height) / 2.0));

            dc.DrawRoundedRectangle(new SolidColorBrush(maroonColor), null, new Rect(targetWidth - 32, 9, 20, 20), 4, 4);
            var letterText = new FormattedText("ر", CultureInfo.GetCultureInfo("ar-EG"), FlowDirection.RightToLeft, new Typeface("Segoe UI"), 12, Brushes.White, dpiScale)
            {
                TextAlignment = TextAlignment.Center
            };
            // Centre alignment makes x the text's midpoint. At 1440 the badge spans 1408–1428, and
            // 1440-22 = 1418 centres the letter in it.
            dc.DrawText(letterText, new System.Windows.Point(targetWidth - 22, 10));

            var captionText = new FormattedText(win.Title, CultureInfo.GetCultureInfo("ar-EG"), FlowDirection.RightToLeft, new Typeface("Segoe UI"), 12.5, new SolidColorBrush(inkColor), dpiScale);
            // With right-to-left flow the origin marks the text's right edge, so the title ends 42
            // px from the right, just left of the badge.
            dc.DrawText(captionText, new System.Windows.Point(targetWidth - 42, (captionH - captionText.Height) / 2.0));

            if (visStatusStrip)
            {
                dc.DrawRectangle(new SolidColorBrush(bgColor), null, new Rect(0, captionH, targetWidth, statusH));
                dc.DrawLine(new Pen(new SolidColorBrush(borderColor), 1), new System.Windows.Point(0, captionH + statusH), new System.Windows.Point(targetWidth, captionH + statusH));

                var syncText = new FormattedText(win.CurrentSyncStatusText, CultureInfo.GetCultureInfo("ar-EG"), FlowDirection.RightToLeft, new Typeface("Segoe UI"), 12, new SolidColorBrush(mutedColor), dpiScale);
                dc.DrawText(syncText, new System.Windows.Point(targetWidth - 14, captionH + (statusH - syncText.Height) / 2.0));

                var pendingText = new FormattedText(win.CurrentPendingQueueText, CultureInfo.GetCultureInfo("ar-EG"), FlowDirection.RightToLeft, new Typeface("Segoe UI"), 12, Brushes.White, dpiScale);
                // The pill adds 10 px of padding on each side. The right-to-left text origin at 14
                // + pillW - 10 puts the text's right edge 10 px inside the pill.
                var pillW = pendingText.Width + 20;
                dc.DrawRoundedRectangle(new SolidColorBrush(maroonColor), null, new Rect(14, captionH + ((statusH - 24) / 2.0), pillW, 24), 10, 10);
                dc.DrawText(pendingText, new System.Windows.Point(14 + pillW - 10, captionH + (statusH - pendingText.Height) / 2.0));
            }

            dc.DrawImage(webFrame, new Rect(0, captionH + statusH, targetWidth, targetHeight - captionH - statusH));
        }

        // Rendering at 96 DPI makes one DIP equal one pixel, so the PNG is exactly
        // targetWidth×targetHeight pixels.
        var renderBitmap = new RenderTargetBitmap(targetWidth, targetHeight, 96, 96, PixelFormats.Pbgra32);
        renderBitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
        // FileMode.Create overwrites any existing file at the output path.
        using var fileStream = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(fileStream);
    }
}
