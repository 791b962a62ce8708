/*
 * Starts the desktop station. Velopack lifecycle hooks run first, then two command-line diagnostic
 * modes that return early, and then a single-instance guard. After that it creates the local data
 * folders, loads the per-store keys, resolves the lease signing key and the cloud API root, and
 * opens the encrypted stores that the sync, lease and session services share. Finally it runs the
 * WPF application around one main window. The stores are declared inside the try block, so their
 * using scopes close before the finally block disposes the keys they were opened with.
 */
using System.IO;
using System.Net.Http;
using Dratelin.Desktop.Host.Lifecycle;
using Dratelin.Desktop.Host.Security;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Desktop.Runtime.Workers;
using Velopack;

namespace Dratelin.Desktop.Host;

public static class Program
{
    private const string sKeyDevFallbackEnvVar = "DRATELIN_STATION_LEASE_SIGNING_PUBLIC_KEY_PEM";
    private const string sCloudOriginFileName = "dratelin-cloud-origin.txt";

    [STAThread]
    public static int Main(string[] args)
    {
        // Must be first: handles Velopack install/update/uninstall/firstrun/obsolete/restart
        // lifecycle hooks and exits the process if a lifecycle operation was requested.
        // Update.exe invokes the host with these hooks; without this, install/update does nothing.
        VelopackApp.Build().Run();

        // The verify mode needs a value after the flag, so a trailing "--spike-verify" falls
        // through to normal startup; "--data-dir" is optional and stays null if it is missing or
        // last.
        int verifyIndex = Array.FindIndex(args, static a => string.Equals(a, "--spike-verify", StringComparison.OrdinalIgnoreCase));
        if (verifyIndex >= 0 && verifyIndex + 1 < args.Length)
        {
            string sourceDb = args[verifyIndex + 1];
            string? dataDir = null;
            int dataDirIndex = Array.FindIndex(args, static a => string.Equals(a, "--data-dir", StringComparison.OrdinalIgnoreCase));
            if (dataDirIndex >= 0 && dataDirIndex + 1 < args.Length)
            {
                dataDir = args[dataDirIndex + 1];
            }

            return SpikeSelfVerificationRunner.Run(sourceDb, dataDir);
        }

        // Two values must follow the flag: for args ["--capture-audit", "a", "b"], auditIndex is 0
        // and 0 + 2 < 3 holds, so the run starts.
        int auditIndex = Array.FindIndex(args, static a => string.Equals(a, "--capture-audit", StringComparison.OrdinalIgnoreCase));
        if (auditIndex >= 0 && auditIndex + 2 < args.Length)
        {
            return AuditScreenshotRunner.Run(args[auditIndex + 1], args[auditIndex + 2]);
        }

        using SingleInstanceHostGuard? singleInstance = SingleInstanceHostGuard.TryAcquire();
        if (singleInstance is null)
        {
            // Another operator instance already owns the station database; do not race the encrypted store.
            return 0;
        }

        // UI assets are found beside the executable, while station data lives under the per-user
        // local application data folder.
        string baseDirectory = AppContext.BaseDirectory;
        string uiAssets = Path.Combine(baseDirectory, "ui-assets");
        string stationData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DratelinCloud",
            "Data");
        Directory.CreateDirectory(stationData);
        string securityDir = Path.Combine(stationData, "security");
        Directory.CreateDirectory(securityDir);
        string attachmentStagingDir = Path.Combine(stationData, "staged-attachments");
        Directory.CreateDirectory(attachmentStagingDir);

        // One protector instance is shared by the key material manager and the enrollment manager,
        // and both write into the security folder.
        DpapiDesktopSecretProtector protector = new("dratelin-cloud-windows-station-v1");
        DesktopStationKeyMaterialManager keyMaterial = new(securityDir, protector);
        // This call sits outside the try block, so if loading or creating the keys throws, there
        // is no key object for the finally block to dispose.
        Dratelin.Desktop.Runtime.Security.StationIsolatedDatabaseKeys isolatedKeys = keyMaterial.LoadOrCreateIsolatedDatabaseKeys();
        try
        {
            // Resolve the lease signing public key synchronously at startup. Development /
            // test builds honour an explicit env-var override.
            bool isDevelopment = EmbeddedProductionRootPublicKey.IsDevelopmentOrTestEnvironment();
            string? lockedEnv = isDevelopment
                ? Environment.GetEnvironmentVariable(sKeyDevFallbackEnvVar)
                : null;
            // The override is honoured only on development or test hosts; elsewhere the key
            // material resolves the embedded production key. Outside development or test builds
            // the override is always null.
            string resolvedPublicKeyPem = keyMaterial.LoadOrCreateLeaseSigningPublicKeyPem(
                configuredPublicKeyPem: lockedEnv);

            int cloudUrlIdx = Array.FindIndex(args, static a => string.Equals(a, "--cloud-url", StringComparison.OrdinalIgnoreCase));
            string? cloudFromArgs = cloudUrlIdx >= 0 && cloudUrlIdx + 1 < args.Length ? args[cloudUrlIdx + 1] : null;
            string originFile = Path.Combine(baseDirectory, sCloudOriginFileName);
            string? fromFile = File.Exists(originFile) ? File.ReadAllText(originFile).Trim() : null;
            string? fromEnv = Environment.GetEnvironmentVariable("DRATELIN_CLOUD_ORIGIN");
            string apiRoot = (!string.IsNullOrWhiteSpace(cloudFromArgs)
                    ? cloudFromArgs
                    : !string.IsNullOrWhiteSpace(fromEnv)
                        ? fromEnv
                        : !string.IsNullOrWhiteSpace(fromFile)
                            ? fromFile
                            : "https://dratelin.cloud")
                .Trim()
                .TrimEnd('/');

            using EncryptedLocalStationStore sqliteStation = new(
                Path.Combine(stationData, "station.db"),
                isolatedKeys.StationDbKey);
            using StationSnapshotStore snapshotStore = new(
                Path.Combine(stationData, "snapshot.db"),
                isolatedKeys.SnapshotDbKey);
            using LocalOperationStore localOperations = new(
                Path.Combine(stationData, "operations.db"),
                isolatedKeys.OperationsDbKey);
            using EncryptedAttachmentStagingStore attachmentStaging = new(
                attachmentStagingDir,
                isolatedKeys.AttachmentAesGcmKey);
            // The enrollment manager is not disposable here; it reads and writes its state in the
            // security folder through the shared protector.
            StationEnrollmentManager enrollmentManager = new(securityDir, protector);
            using TrustedTimeTracker trustedTimeTracker = new(
                Path.Combine(stationData, "time.db"),
                isolatedKeys.TimeDbKey,
                isolatedKeys.TrustedTimeHmacKey);
            using StationLeaseManager leaseManager = new(
                Path.Combine(stationData, "lease.db"),
                isolatedKeys.LeaseDbKey,
                isolatedKeys.LeaseIntegrityHmacKey,
                trustedTimeTracker,
                resolvedPublicKeyPem);

            // Development hosts use a plain handler with redirects turned off, while other hosts
            // use the hardened handler. The handler has its own using scope because the client is
            // built with disposeHandler: false.
            System.Net.Http.SocketsHttpHandler httpHandler = isDevelopment
                ? new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false }
                : OutboundHttpsUrlGuard.CreateHardenedSocketsHttpHandler();
            using System.Net.Http.HttpMessageHandler httpMessageHandler = httpHandler;

            using System.Net.Http.HttpClient backgroundHttpClient = new(httpMessageHandler, disposeHandler: false)
            {
                BaseAddress = Uri.TryCreate(apiRoot, UriKind.Absolute, out Uri? baseUri) ? baseUri : new Uri("https://app.dratelin.cloud"),
                Timeout = TimeSpan.FromSeconds(20),
            };

            StationSyncClient syncClient = new(
                backgroundHttpClient,
                sqliteStation,
                enrollmentManager);
            using Dratelin.Desktop.Runtime.Sync.DesktopBackgroundSyncCoordinator backgroundSync = new(
                syncClient,
                sqliteStation,
                leaseManager);

            // The update check is only scheduled here, so startup does not wait for it; it
            // receives the station data folder and the station database key.
            SingleInstanceHostGuard.ScheduleNonBlockingStartupUpdateCheck(stationData, isolatedKeys.StationDbKey);

            // Passing a null time provider leaves the choice of clock to the session manager,
            // alongside the trusted time tracker.
            DesktopWorkerSessionManager workerSessionManager = new(sqliteStation, timeProvider: null, trustedTimeTracker);
            SampleDocumentPrintEngine printEngine = new("Segoe UI");

            // External requests are blocked only when the UI assets folder exists and the station
            // is enrolled; otherwise the enrollment flow can still reach the network.
            bool enrolled = Directory.Exists(uiAssets) && enrollmentManager.IsEnrolled;

            DesktopStationHostConfiguration configuration = new(
                UiAssetsDirectory: uiAssets,
                StationDataDirectory: stationData,
                BlockAllExternalNetworkRequests: enrolled,
                AllowedCloudOrigin: apiRoot,
                CloudApiBaseUrl: apiRoot);

            // With OnMainWindowClose, Run returns as soon as the main window closes, even if other
            // windows are still open.
            System.Windows.Application app = new()
            {
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose,
            };

            // The global exception handlers are attached before the main window is built, so
            // failures during its construction are covered too.
            SingleInstanceHostGuard.AttachGlobalExceptionHandlers(app, stationData);
            MainWindow window = new(
                configuration,
                sqliteStation,
                printEngine,
                enrollmentManager,
                leaseManager,
                trustedTimeTracker,
                workerSessionManager,
                syncClient,
                snapshotStore,
                localOperations,
                attachmentStaging,
                backgroundSync);
            // The exit code from Run is returned, and the using scopes then dispose the client,
            // handler, sync coordinator and stores in reverse order of declaration.
            return app.Run(window);
        }
        finally
        {
            // The keys are disposed last, after every store that was opened with them has closed.
            isolatedKeys.Dispose();
        }
    }
}
