/*
 * Runs a WPF window that prepares local station services and then hosts a WebView2 page that talks
 * to a bridge dispatcher through web messages. On load, InitializeStationSurfaceAsync checks the
 * WebView2 runtime and the UI assets, initializes whichever optional stores and services were
 * injected, builds a DesktopBridgeDispatcher, configures the WebView2 core, and navigates either
 * to the local embedded page or to a cloud login page. Navigation, new-window and resource
 * requests are filtered through IsAllowedUri. Each web message goes to the dispatcher, its
 * response is posted back, and then the status strip is refreshed. Setup and navigation failures
 * switch to a fallback panel with a retry button, and the _disposed flag set on close keeps queued
 * callbacks from touching the UI.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Dratelin.Desktop.Host.Runtime;
using Dratelin.Desktop.Runtime.Bridge;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Rules;

namespace Dratelin.Desktop.Host;

public partial class MainWindow
{
    /// <summary>
    /// Supplies the asset and data directories, the cloud URLs, the DevTools switch and the
    /// network-blocking flag that drive initialization and URI filtering.
    /// </summary>
    private readonly DesktopStationHostConfiguration _config;
    /// <summary>
    /// Assigned only by the workspace-store constructor; when set, it feeds the pending count,
    /// produces the isolated-local status text, and turns off cloud onboarding while UI assets are
    /// present.
    /// </summary>
    private readonly Dratelin.Desktop.Runtime.Storage.SqlCipherSpikeWorkspaceStore? _store;
    private readonly Dratelin.Desktop.Runtime.Storage.EncryptedLocalStationStore? _stationStore;
    private readonly Dratelin.Desktop.Runtime.Printing.SampleDocumentPrintEngine _printEngine;
    private readonly Dratelin.Desktop.Runtime.Enrollment.StationEnrollmentManager? _enrollmentManager;
    private readonly Dratelin.Desktop.Runtime.Lease.StationLeaseManager? _leaseManager;
    private readonly Dratelin.Desktop.Runtime.Time.TrustedTimeTracker? _timeTracker;
    private readonly Dratelin.Desktop.Runtime.Workers.DesktopWorkerSessionManager? _sessionManager;
    private readonly Dratelin.Desktop.Runtime.Sync.StationSyncClient? _syncClient;
    private readonly Dratelin.Desktop.Runtime.Snapshot.StationSnapshotStore? _snapshotStore;
    private readonly Dratelin.Desktop.Runtime.Storage.LocalOperationStore? _localOperationStore;
    private readonly Dratelin.Desktop.Runtime.Security.EncryptedAttachmentStagingStore? _attachmentStagingStore;
    private readonly Dratelin.Desktop.Runtime.Sync.DesktopBackgroundSyncCoordinator? _syncCoordinator;
    /// <summary>
    /// Not readonly because each initialization attempt, including a retry, builds a new dispatcher
    /// and replaces this one.
    /// </summary>
    private DesktopBridgeDispatcher? _bridgeDispatcher;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of InitialNavigationCompleted from running
    /// inline inside the WebView2 or load handler that settles it; only the first TrySet call has
    /// any effect.
    /// </summary>
    private readonly TaskCompletionSource<bool> _navigationCompletedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Retries reuse the same CoreWebView2, so this flag stops the navigation, message and resource
    /// handlers from being attached a second time.
    /// </summary>
    private bool _webViewEventsAttached;
    /// <summary>
    /// Set once in OnWindowClosed and checked by dispatcher-queued callbacks and the message
    /// handler, which can still run after the window has closed.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Workspace-store overload: it delegates with every station service null, so initialization
    /// skips those steps and uses the workspace store for the queue count and status text.
    /// </summary>
    public MainWindow(
        DesktopStationHostConfiguration config,
        Dratelin.Desktop.Runtime.Storage.SqlCipherSpikeWorkspaceStore store,
        Dratelin.Desktop.Runtime.Printing.SampleDocumentPrintEngine printEngine)
        : this(
            config,
            stationStore: null,
            printEngine,
            enrollmentManager: null,
            leaseManager: null,
            timeTracker: null,
            sessionManager: null,
            syncClient: null,
            snapshotStore: null,
            localOperationStore: null,
            attachmentStagingStore: null,
            syncCoordinator: null)
    {
        // Assigned after the chained constructor has already run InitializeComponent and wired the
        // events; Loaded fires later, so initialization still sees the store.
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Station overload: _store is left null here, and InitializeStationSurfaceAsync hands the
    /// bridge dispatcher a null workspace store.
    /// </summary>
    public MainWindow(
        DesktopStationHostConfiguration config,
        Dratelin.Desktop.Runtime.Storage.EncryptedLocalStationStore? stationStore,
        Dratelin.Desktop.Runtime.Printing.SampleDocumentPrintEngine printEngine,
        Dratelin.Desktop.Runtime.Enrollment.StationEnrollmentManager? enrollmentManager = null,
        Dratelin.Desktop.Runtime.Lease.StationLeaseManager? leaseManager = null,
        Dratelin.Desktop.Runtime.Time.TrustedTimeTracker? timeTracker = null,
        Dratelin.Desktop.Runtime.Workers.DesktopWorkerSessionManager? sessionManager = null,
        Dratelin.Desktop.Runtime.Sync.StationSyncClient? syncClient = null,
        Dratelin.Desktop.Runtime.Snapshot.StationSnapshotStore? snapshotStore = null,
        Dratelin.Desktop.Runtime.Storage.LocalOperationStore? localOperationStore = null,
        Dratelin.Desktop.Runtime.Security.EncryptedAttachmentStagingStore? attachmentStagingStore = null,
        Dratelin.Desktop.Runtime.Sync.DesktopBackgroundSyncCoordinator? syncCoordinator = null)
    {
        // Only config and printEngine are required; each optional service left null disables its
        // own initialization step and its part of the status and lock logic.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _stationStore = stationStore;
        _printEngine = printEngine ?? throw new ArgumentNullException(nameof(printEngine));
        _enrollmentManager = enrollmentManager;
        _leaseManager = leaseManager;
        _timeTracker = timeTracker;
        _sessionManager = sessionManager;
        _syncClient = syncClient;
        _snapshotStore = snapshotStore;
        _localOperationStore = localOperationStore;
        _attachmentStagingStore = attachmentStagingStore;
        _syncCoordinator = syncCoordinator;
        InitializeComponent();
        // SourceInitialized fires before Loaded, so the window is resized to the work area before
        // the station surface starts loading.
        SourceInitialized += OnWindowSourceInitialized;
        Loaded += OnWindowLoadedAsync;
        Closed += OnWindowClosed;
    }

    public Microsoft.Web.WebView2.Wpf.WebView2 InnerWebView => WorkspaceWebView;

    public DesktopBridgeDispatcher? BridgeDispatcher => _bridgeDispatcher;

    /// <summary>
    /// Resolves true after a successful navigation, false when setup ends early with a fallback or
    /// navigation fails, and faults if load-time initialization throws.
    /// </summary>
    public Task<bool> InitialNavigationCompleted => _navigationCompletedTcs.Task;

    /// <summary>
    /// When set before the window source is initialized, OnWindowSourceInitialized leaves the size,
    /// position and window state untouched.
    /// </summary>
    internal bool SkipWorkAreaClamp { get; set; }
    /// <summary>
    /// These read-only accessors expose the current state of XAML elements so other code in the
    /// assembly can inspect the strip, banner and WebView2 control.
    /// </summary>
    internal bool HostStatusStripElementVisible => HostStatusStrip.Visibility == System.Windows.Visibility.Visible;
    internal double HostStatusStripActualHeight => HostStatusStrip.ActualHeight;
    internal Microsoft.Web.WebView2.Wpf.WebView2 WorkspaceWebViewElement => WorkspaceWebView;
    internal string CurrentSyncStatusText => SyncStatusText.Text;
    internal string CurrentPendingQueueText => PendingQueueBadgeText.Text;

    /// <summary>
    /// InvokeAsync queues the update on the UI thread, so the coordinator can raise this from any
    /// thread; _disposed is checked inside the queued callback because the window may close before
    /// it runs.
    /// </summary>
    private void OnSyncStateChanged(DesktopSyncStateSnapshot state)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            SyncStatusText.Text = state.StatusMessageAr;
            PendingQueueBadgeText.Text = $"الطابور: {state.PendingCount}";
            RefreshWriteLockBannerCore();
        });
    }

    /// <summary>
    /// Takes the pending count from the station store queue, or else from the workspace store's
    /// pending list, and leaves it at 0 if the read throws. It then picks one status text in
    /// priority order: coordinator message, enrolled-ready text, isolated local mode, or
    /// not-paired.
    /// </summary>
    private async Task RefreshHostStatusStripAsync()
    {
        var pendingCount = 0;
        string statusText;

        if (_stationStore is not null)
        {
            try
            {
                pendingCount = await _stationStore.GetQueueCountAsync(CancellationToken.None);
            }
            catch
            {
            }
        }
        else if (_store is not null)
        {
            try
            {
                var pendingOperations = await _store.ListPendingQueueAsync(null, CancellationToken.None);
                pendingCount = pendingOperations.Count;
            }
            catch
            {
            }
        }

        // With an enrolled station, the coordinator's count wins when it is larger: a local queue
        // of 3 and a coordinator PendingCount of 5 show 5.
        if (_syncCoordinator is not null && (_enrollmentManager?.IsEnrolled ?? false))
        {
            var syncState = _syncCoordinator.CurrentState;
            pendingCount = Math.Max(pendingCount, syncState.PendingCount);
            statusText = syncState.StatusMessageAr;
        }
        else if (_enrollmentManager?.IsEnrolled ?? false)
        {
            statusText = "المحطة مقترنة وجاهزة للمزامنة";
        }
        else if (_store is not null)
        {
            statusText = "الوضع المحلي المعزول — جاهز للعمل";
        }
        else
        {
            statusText = "المحطة غير مقترنة بالسحابة — بانتظار الإقران";
        }

        SyncStatusText.Text = statusText;
        PendingQueueBadgeText.Text = $"الطابور: {pendingCount}";
        RefreshWriteLockBannerCore();
    }

    /// <summary>
    /// Must run on the UI thread because it sets element properties; the sync and message handlers
    /// reach it through the dispatcher or after an await on the UI context.
    /// </summary>
    private void RefreshWriteLockBannerCore()
    {
        string? lockReason = null;

        // An untrusted clock takes priority over any lease state and uses the tracker's own reason
        // when one is given.
        if (_timeTracker is not null && !_timeTracker.IsTimeTrusted)
        {
            lockReason = _timeTracker.FailureReason ?? "تم اكتشاف خلل في موثوقية ساعة النظام وتم تفعيل وضع القراءة الآمن.";
        }
        else if (_leaseManager is not null
            && ((_enrollmentManager?.IsEnrolled ?? false) || _leaseManager.ActiveLease is not null))
        {
            // Uses the tracker's trusted time when available, otherwise the system UTC clock.
            var now = _timeTracker?.GetTrustedUtcNow() ?? DateTimeOffset.UtcNow;
            // Active clears the reason and hides the banner; any status without its own arm falls
            // to the last case, whose message depends on whether a lease exists at all.
            lockReason = _leaseManager.EvaluateStatus(now) switch
            {
                LeaseOperationalStatus.Active => null,
                LeaseOperationalStatus.Revoked => "تم سحب تفويض هذه المحطة أمنياً ولا يمكن تنفيذ عمليات جديدة.",
                LeaseOperationalStatus.ClockUntrusted => "تم قفل الكتابة محلياً لعدم موثوقية ساعة النظام.",
                LeaseOperationalStatus.ReadOnlyGrace => "انتهت نافذة الكتابة الأوفلاين؛ المحطة في وضع القراءة والطباعة المسموحة فقط.",
                _ => _leaseManager.ActiveLease is null
                    ? "لا يوجد عقد تفويض محطة نشط؛ يرجى الاتصال بالسحابة لتجديد التفويض."
                    : "انتهت صلاحية عقد تفويض المحطة وتم تفعيل قفل الكتابة المحلي.",
            };
        }

        // A blank reason, including an empty FailureReason from the tracker, counts as no lock.
        if (string.IsNullOrWhiteSpace(lockReason))
        {
            WriteLockBanner.Visibility = System.Windows.Visibility.Collapsed;
            WriteLockReasonText.Text = string.Empty;
            return;
        }

        WriteLockReasonText.Text = lockReason;
        WriteLockBanner.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Any theme value other than a case-insensitive "dark", including null, selects the light
    /// palette.
    /// </summary>
    private void ApplyHostTheme(string theme)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            var isDark = string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);
            // WebView2 takes a System.Drawing color while WPF brushes take a Media color; both use
            // the same RGB values, so the area behind the page matches the window surface.
            WorkspaceWebView.DefaultBackgroundColor = isDark
                ? System.Drawing.Color.FromArgb(255, 20, 17, 21)
                : System.Drawing.Color.FromArgb(255, 250, 248, 245);

            var surfaceBrush = new System.Windows.Media.SolidColorBrush(isDark
                ? System.Windows.Media.Color.FromRgb(20, 17, 21)
                : System.Windows.Media.Color.FromRgb(250, 248, 245));
            Background = surfaceBrush;
            RootHostGrid.Background = surfaceBrush;
            ApplyHostStripAndFallbackTheme(isDark);
        });
    }

    /// <summary>
    /// Builds new brushes on every call; in the light palette the strip and fallback panel share
    /// one background color.
    /// </summary>
    private void ApplyHostStripAndFallbackTheme(bool isDark)
    {
        var fallbackBackground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(20, 17, 21)
            : System.Windows.Media.Color.FromRgb(250, 248, 245));
        var stripBackground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(29, 24, 32)
            : System.Windows.Media.Color.FromRgb(250, 248, 245));
        var stripBorder = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(54, 46, 58)
            : System.Windows.Media.Color.FromRgb(231, 226, 220));
        var headingForeground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(250, 248, 245)
            : System.Windows.Media.Color.FromRgb(20, 17, 21));
        var detailForeground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(214, 211, 209)
            : System.Windows.Media.Color.FromRgb(87, 83, 78));
        var lockBackground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(59, 10, 24)
            : System.Windows.Media.Color.FromRgb(254, 242, 242));
        var lockForeground = new System.Windows.Media.SolidColorBrush(isDark
            ? System.Windows.Media.Color.FromRgb(254, 226, 226)
            : System.Windows.Media.Color.FromRgb(136, 19, 55));

        HostStatusStrip.Background = stripBackground;
        HostStatusStrip.BorderBrush = stripBorder;
        SyncStatusText.Foreground = detailForeground;
        WriteLockBanner.Background = lockBackground;
        WriteLockReasonText.Foreground = lockForeground;
        FallbackStatusPanel.Background = fallbackBackground;
        FallbackHeadingText.Foreground = headingForeground;
        FallbackDetailText.Foreground = detailForeground;
    }

    /// <summary>
    /// Disables host objects but keeps web messaging enabled, which the bridge dispatcher depends
    /// on; DevTools follow configuration.
    /// </summary>
    private void ApplyWebViewSecurityPolicy(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = _config.DevToolsEnabled;
        settings.IsStatusBarEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        // Settings persist on a reused CoreWebView2, so the Contains check stops retries from
        // appending the suffix again.
        if (string.IsNullOrWhiteSpace(settings.UserAgent)
            || !settings.UserAgent.Contains("DratelinDesktop", StringComparison.OrdinalIgnoreCase))
        {
            // Trim removes the leading space that appears when the original user agent is empty.
            settings.UserAgent = (settings.UserAgent + " DratelinDesktop/1.0 WebView2").Trim();
        }
    }

    /// <summary>
    /// Shows the strip and fallback panel and hides the web view, but does not settle
    /// InitialNavigationCompleted.
    /// </summary>
    private void ShowFallback(string headingAr, string detailAr, bool showRetry)
    {
        HostStatusStrip.Visibility = System.Windows.Visibility.Visible;
        WorkspaceWebView.Visibility = System.Windows.Visibility.Collapsed;
        FallbackStatusPanel.Visibility = System.Windows.Visibility.Visible;
        FallbackHeadingText.Text = headingAr;
        FallbackDetailText.Text = detailAr;
        FallbackRetryButton.Visibility = showRetry ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Used on early exits where no navigation will start, so NavigationCompleted would never fire
    /// to settle the task.
    /// </summary>
    private void ShowFallbackAndComplete(string headingAr, string detailAr, bool showRetry = false)
    {
        ShowFallback(headingAr, detailAr, showRetry);
        _navigationCompletedTcs.TrySetResult(false);
    }

    /// <summary>
    /// Accepts https to the local virtual host on any port or path, or a URI whose host and port
    /// match the configured cloud origin. An origin that is missing or not absolute leaves only the
    /// local host allowed.
    /// </summary>
    private bool IsAllowedUri(string rawUri)
    {
        if (string.IsNullOrWhiteSpace(rawUri) || !Uri.TryCreate(rawUri.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "app.dratelin.local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(_config.AllowedCloudOrigin)
            && Uri.TryCreate(_config.AllowedCloudOrigin, UriKind.Absolute, out var cloudOrigin))
        {
            // Outside development and test environments a non-https cloud scheme is rejected: an
            // http origin on port 5000 matches an http request to the same host and port in
            // development only. Uri fills in default ports, so an https origin without a port
            // matches requests on port 443.
            var schemeAllowed = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                || (EmbeddedProductionRootPublicKey.IsDevelopmentOrTestEnvironment()
                    && string.Equals(uri.Scheme, cloudOrigin.Scheme, StringComparison.OrdinalIgnoreCase));

            if (schemeAllowed
                && string.Equals(uri.Host, cloudOrigin.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == cloudOrigin.Port)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unsubscribes first so no state callbacks arrive during shutdown. It then blocks for at most
    /// two seconds, running StopAsync on the thread pool so its continuations do not need the
    /// blocked UI thread; a timeout or exception is ignored and closing continues.
    /// </summary>
    private void StopSyncCoordinatorSafely()
    {
        if (_syncCoordinator is null)
        {
            return;
        }

        _syncCoordinator.StateChanged -= OnSyncStateChanged;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            Task.Run(() => _syncCoordinator.StopAsync(cts.Token)).Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A fixed reply sent when bridge handling throws, carrying no exception details to the page.
    /// </summary>
    private static string BuildSafeBridgeErrorJson()
    {
        return "{\"channel\":\"dratelin.operations.bridge\",\"status\":\"error\",\"accepted\":false,\"messageAr\":\"تعذر تنفيذ أمر الجسر المحلي بأمان.\"}";
    }

    private void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        if (SkipWorkAreaClamp)
        {
            return;
        }

        var workArea = System.Windows.SystemParameters.WorkArea;
        // Clamps when the work area is at most 1366 wide or 800 tall, or when the window does not
        // fit it.
        if (workArea.Width <= 1366 || workArea.Height <= 800 || Width > workArea.Width || Height > workArea.Height)
        {
            // With a 1920 by 1040 work area and a 2000-wide window, Width becomes floor(1843.2) =
            // 1843, Height becomes floor(977.6) = 977, and Left becomes 38.5; MinWidth and
            // MinHeight still win if they are larger.
            Width = Math.Max(MinWidth, Math.Min(workArea.Width, Math.Floor(workArea.Width * 0.96)));
            Height = Math.Max(MinHeight, Math.Min(workArea.Height, Math.Floor(workArea.Height * 0.94)));
            Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);

            // Small work areas are additionally maximized, and the centered size becomes the
            // restore bounds.
            if (workArea.Width <= 1366 || workArea.Height <= 800)
            {
                WindowState = System.Windows.WindowState.Maximized;
            }
        }
    }

    /// <summary>
    /// Catches everything because an exception escaping an async void handler would go to the
    /// dispatcher; TrySetException faults InitialNavigationCompleted unless it is already settled.
    /// </summary>
    private async void OnWindowLoadedAsync(object? sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            await InitializeStationSurfaceAsync();
        }
        catch (Exception ex)
        {
            ShowFallback(
                "تعذر تشغيل واجهة المحطة",
                "يرجى التأكد من سلامة ملفات التثبيت وصلاحيات مجلد البيانات المحلي.",
                showRetry: true);
            _navigationCompletedTcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Reruns the whole initialization; a failure here restores the fallback with the retry button
    /// but does not touch InitialNavigationCompleted.
    /// </summary>
    private async void OnFallbackRetryClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_disposed) return;

        FallbackRetryButton.Visibility = System.Windows.Visibility.Collapsed;
        FallbackHeadingText.Text = "جاري إعادة تهيئة مساحة عمل المحطة...";
        FallbackDetailText.Text = "يتم التحقق من بيئة التشغيل المحلية وتجهيز المخزن المشفر وقنوات المزامنة الآمنة.";

        try
        {
            await InitializeStationSurfaceAsync();
        }
        catch
        {
            ShowFallback(
                "تعذر إعادة تحميل واجهة المحطة",
                "يرجى مراجعة ملفات الأصول أو إعادة تشغيل التطبيق.",
                showRetry: true);
        }
    }

    // Station shell initialization in strict sequence: local stores, trusted time, lease and sync
    // coordinator are prepared before the WebView2 surface is exposed.
    private async Task InitializeStationSurfaceAsync()
    {
        // Without an installed Evergreen runtime nothing else runs, and the probe supplies the
        // user-facing message.
        var webView2Probe = WebView2RuntimeProbe.DetectEvergreenRuntime();
        if (!webView2Probe.IsAvailable)
        {
            ShowFallbackAndComplete(
                "حزمة العرض المدمجة غير متوفرة",
                webView2Probe.UserMessageAr,
                showRetry: true);
            return;
        }

        var assetsAvailable = Directory.Exists(_config.UiAssetsDirectory);
        // Cloud onboarding needs a configured base URL and either missing assets or a station
        // without a workspace store that is not enrolled; a null enrollment manager counts as not
        // enrolled.
        var useCloudOnboarding = !string.IsNullOrWhiteSpace(_config.CloudApiBaseUrl) &&
                                 (!assetsAvailable ||
                                  (_store is null &&
                                   !(_enrollmentManager?.IsEnrolled ?? false)));

        // With neither local assets nor a cloud URL there is nothing to navigate to.
        if (!assetsAvailable && !useCloudOnboarding)
        {
            ShowFallbackAndComplete(
                "ملفات الواجهة غير مكتملة",
                "لم يتم العثور على مجلد الأصول المحلي الخاص بالمحطة.",
                showRetry: true);
            return;
        }

        // 1. Local encrypted store initialization
        if (_stationStore is not null)
        {
            await _stationStore.InitializeAsync();
        }
        else if (_store is not null)
        {
            await _store.InitializeAsync();
        }

        // Snapshot store initialization
        if (_snapshotStore is not null)
        {
            await _snapshotStore.InitializeAsync();
        }

        // Local Operation Queue Initialization
        if (_localOperationStore is not null)
        {
            await _localOperationStore.InitializeAsync();
        }

        // 2. Trusted time tracker initialization
        if (_timeTracker is not null)
        {
            // Seeds the tracker with the current system UTC time.
            await _timeTracker.InitializeAsync(DateTimeOffset.UtcNow);
        }

        // Offline lease initialization
        if (_leaseManager is not null)
        {
            await _leaseManager.InitializeAsync();
        }

        // 3. Background Sync coordinator engine setup (Visual status feedback)
        if (_syncCoordinator is not null)
        {
            // Removing before adding keeps exactly one subscription across retries; an unenrolled
            // station is subscribed, but its coordinator is not started.
            _syncCoordinator.StateChanged -= OnSyncStateChanged;
            _syncCoordinator.StateChanged += OnSyncStateChanged;
            if (_enrollmentManager?.IsEnrolled ?? false)
            {
                await _syncCoordinator.StartAsync();
            }
        }

        // 4. Initial status strip synchronization (Arabic-only indicators)
        await RefreshHostStatusStripAsync();

        // 5. Bind JS ↔ C# bridge dispatcher
        var bundledUiVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "1.0.0";

        // Thermal receipt logo from the UI assets, if present
        byte[]? officialLogoBytes = null;
        // The logo is optional; when the file is missing, including cloud onboarding without
        // assets, the dispatcher receives null.
        var logoPath = Path.Combine(_config.UiAssetsDirectory, "assets", "brand", "thermal-mark-384w.webp");
        if (File.Exists(logoPath))
        {
            officialLogoBytes = await File.ReadAllBytesAsync(logoPath);
        }

        // Unhooks the previous attempt's dispatcher so it can no longer change the theme after it
        // is replaced.
        if (_bridgeDispatcher is not null)
        {
            _bridgeDispatcher.ThemeChanged -= ApplyHostTheme;
        }

        // Both the workspace store and the station store are passed, and one of them is null
        // depending on which constructor built the window.
        _bridgeDispatcher = new DesktopBridgeDispatcher(
            _store,
            _printEngine,
            officialLogoBytes,
            bundledUiVersion,
            webView2Probe.BrowserVersion,
            _enrollmentManager,
            _snapshotStore,
            _sessionManager,
            _leaseManager,
            _timeTracker,
            _localOperationStore,
            _attachmentStagingStore,
            _stationStore,
            null,
            null,
            null,
            _syncCoordinator);

        // Theme changes adjust the WebView2 default background and the surrounding WPF palette
        _bridgeDispatcher.ThemeChanged += ApplyHostTheme;

        // 6. Cache profile directory, attach bridge, and navigate shell
        var userCacheFolder = Path.Combine(_config.StationDataDirectory, "webview2-profile");
        // CreateDirectory does nothing if the folder already exists, so retries can call it again.
        Directory.CreateDirectory(userCacheFolder);

        // A WebView2 control's environment is fixed once it is initialized, so the core is created
        // on the first attempt and reused afterwards.
        if (WorkspaceWebView.CoreWebView2 is null)
        {
            var coreEnvironment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userCacheFolder);

            await WorkspaceWebView.EnsureCoreWebView2Async(coreEnvironment);
        }
        var coreWebView = WorkspaceWebView.CoreWebView2;
        // Reapplied on each attempt; the user-agent check keeps this repeatable.
        ApplyWebViewSecurityPolicy(coreWebView);

        if (assetsAvailable)
        {
            // The local host is mapped only when assets exist; without them only the cloud origin
            // can pass IsAllowedUri with content.
            coreWebView.SetVirtualHostNameToFolderMapping("app.dratelin.local", _config.UiAssetsDirectory, CoreWebView2HostResourceAccessKind.Allow);
        }

        // Bind navigation security controls
        if (!_webViewEventsAttached)
        {
            // Frame navigations share the same handler, so iframes are filtered by the same rules
            // as the top-level page.
            coreWebView.NavigationStarting += OnNavigationStarting;
            coreWebView.FrameNavigationStarting += OnNavigationStarting;
            coreWebView.NewWindowRequested += OnNewWindowRequested;
            coreWebView.WebMessageReceived += OnWebMessageReceivedAsync;
            coreWebView.NavigationCompleted += OnNavigationCompleted;

            // Block all requests except local virtual host assets and the allowed cloud origin
            if (_config.BlockAllExternalNetworkRequests)
            {
                // A wildcard filter across all contexts routes every request through
                // OnWebResourceRequested.
                coreWebView.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                coreWebView.WebResourceRequested += OnWebResourceRequested;
            }

            _webViewEventsAttached = true;
        }

        // Successful direct transition removing host strip chrome to absolute full screen web container.
        HostStatusStrip.Visibility = System.Windows.Visibility.Collapsed;
        // The fallback is hidden before navigation; OnNavigationCompleted shows it again if
        // loading fails.
        FallbackStatusPanel.Visibility = System.Windows.Visibility.Collapsed;
        WorkspaceWebView.Visibility = System.Windows.Visibility.Visible;

        // Final Station Shell navigation. If onboarding is required, navigate to the cloud login page.
        var finalNavigationUri = useCloudOnboarding
            ? _config.CloudApiBaseUrl.TrimEnd('/') + "/account/login"
            : "https://app.dratelin.local/operations/operations-embed.html";

        // The outcome arrives through NavigationCompleted. Because OnNavigationStarting cancels
        // disallowed URIs, the onboarding login URL loads only if it matches AllowedCloudOrigin.
        coreWebView.Navigate(finalNavigationUri);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!IsAllowedUri(e.Uri))
        {
            // Cancelling here stops the navigation before any request is sent.
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Handled is always set, so WebView2 never opens its own window. Http or https links to other
    /// hosts go to the default browser through the shell; links to the local host and other schemes
    /// are dropped, and launch failures are ignored.
    /// </summary>
    private static void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && !string.Equals(uri.Host, "app.dratelin.local", StringComparison.OrdinalIgnoreCase))
        {
            // Open external web links in the default browser
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Attached only when BlockAllExternalNetworkRequests is on. Disallowed requests receive an
    /// empty-body 403; allowed ones leave Response unset and proceed normally.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!IsAllowedUri(e.Request.Uri))
        {
            e.Response = WorkspaceWebView.CoreWebView2.Environment.CreateWebResourceResponse(
                Stream.Null,
                403,
                "Blocked By Station Security Policy",
                "Content-Type: text/plain; charset=utf-8");
        }
    }

    /// <summary>
    /// Passes the raw JSON and the sender's source URI to the dispatcher. _disposed is checked
    /// again after the await because the window may close while the dispatcher is working.
    /// </summary>
    private async void OnWebMessageReceivedAsync(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_bridgeDispatcher is null || _disposed)
        {
            return;
        }

        try
        {
            var outcome = await _bridgeDispatcher.HandleIncomingMessageAsync(e.WebMessageAsJson, e.Source);
            if (!string.IsNullOrWhiteSpace(outcome.ResponseJson) && !_disposed)
            {
                WorkspaceWebView.CoreWebView2.PostWebMessageAsJson(outcome.ResponseJson);
            }

            // Status strip update after each bridge action
            if (!_disposed)
            {
                // Bridge actions can change queue counts and lease state, so the strip and lock
                // banner are recomputed after each message.
                await RefreshHostStatusStripAsync();
            }
        }
        catch
        {
            // Errors while posting the fallback reply are ignored so the async void handler never
            // throws.
            if (!_disposed && WorkspaceWebView.CoreWebView2 is not null)
            {
                try
                {
                    WorkspaceWebView.CoreWebView2.PostWebMessageAsJson(BuildSafeBridgeErrorJson());
                }
                catch
                {
                }
            }
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Canceled navigations, including ones stopped by OnNavigationStarting, do not bring up
        // the fallback.
        if (!e.IsSuccess && !_disposed && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            ShowFallback(
                "تعذر تحميل صفحة مساحة العمل المحلية",
                "يرجى التحقق من اكتمال أصول الواجهة وإعادة المحاولة.",
                showRetry: true);
        }
        // The task still receives IsSuccess, false for a canceled navigation, but only the first
        // completion after startup settles it.
        _navigationCompletedTcs.TrySetResult(e.IsSuccess);
    }

    /// <summary>
    /// Runs once: the coordinator is stopped and the theme handler removed before the WebView2
    /// control is disposed, and exceptions from disposal are ignored.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopSyncCoordinatorSafely();

        if (_bridgeDispatcher is not null)
        {
            _bridgeDispatcher.ThemeChanged -= ApplyHostTheme;
        }

        try
        {
            // Clean up WebView2 resources to avoid host memory leaks
            WorkspaceWebView.Dispose();
        }
        catch
        {
        }
    }
}
