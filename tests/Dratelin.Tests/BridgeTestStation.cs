using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Bridge;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Workers;
using Dratelin.Rules;

namespace Dratelin.Tests;

/// <summary>
/// A station composed the way Program.cs and MainWindow compose it, over real encrypted stores in
/// a temporary folder with an applied snapshot; the bridge dispatcher is built with the arguments
/// of MainWindow's station overload, or of its workspace-store overload (every station service
/// null). Classes still written elsewhere are passed as null.
/// </summary>
internal sealed class BridgeTestStation : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dratelin-bridge-" + Guid.NewGuid().ToString("N"));

    private BridgeTestStation(bool workspaceMode)
    {
        var security = Path.Combine(_root, "security");
        using var keys = new DesktopStationKeyMaterialManager(security, new TestSecretProtector()).LoadOrCreateIsolatedDatabaseKeys();
        StationStore = new EncryptedLocalStationStore(Path.Combine(_root, "station.db"), keys.StationDbKey);
        SnapshotStore = new StationSnapshotStore(Path.Combine(_root, "snapshot.db"), keys.SnapshotDbKey);
        AttachmentStore = new EncryptedAttachmentStagingStore(Path.Combine(_root, "staged-attachments"), keys.AttachmentAesGcmKey);
        EnrollmentManager = new StationEnrollmentManager(security, new TestSecretProtector());
        SessionManager = new DesktopWorkerSessionManager(StationStore, timeProvider: null, timeTracker: null);
        WorkspaceStore = new SqlCipherSpikeWorkspaceStore(Path.Combine(_root, "sqlcipher", "station-spike.db"), keys.StationDbKey, keys.TrustedTimeHmacKey);
        Dispatcher = workspaceMode
            ? new DesktopBridgeDispatcher(
                WorkspaceStore, new SampleDocumentPrintEngine("Segoe UI"), null, "1.0.0", null,
                null, null, null, null, null, null, null, null, null, null, null, null)
            : new DesktopBridgeDispatcher(
                null!, new SampleDocumentPrintEngine("Segoe UI"), null, "1.0.0", null,
                EnrollmentManager, SnapshotStore, SessionManager, null, null, null,
                AttachmentStore, StationStore, null, null, null, null);
    }

    public EncryptedLocalStationStore StationStore { get; }
    public StationSnapshotStore SnapshotStore { get; }
    public EncryptedAttachmentStagingStore AttachmentStore { get; }
    public StationEnrollmentManager EnrollmentManager { get; }
    public DesktopWorkerSessionManager SessionManager { get; }
    public SqlCipherSpikeWorkspaceStore WorkspaceStore { get; }
    public DesktopBridgeDispatcher Dispatcher { get; }

    public static async Task<BridgeTestStation> CreateAsync(bool workspaceMode = false)
    {
        var station = new BridgeTestStation(workspaceMode);
        await station.StationStore.InitializeAsync();
        await station.SnapshotStore.InitializeAsync();
        await station.WorkspaceStore.InitializeAsync();
        await station.StationStore.ApplySnapshotAsync(BuildSnapshot());
        return station;
    }

    /// <summary>
    /// The envelope the embedded UI posts; each part can be swapped to take one refusal path.
    /// </summary>
    public static string Envelope(string messageName, string purpose, string payloadJson = "{}",
        string schemaVersion = "1.0", string channel = "dratelin.operations.bridge", string origin = "https://app.dratelin.local") =>
        $$"""{"schemaVersion":"{{schemaVersion}}","channel":"{{channel}}","purpose":"{{purpose}}","origin":"{{origin}}","correlationId":"c-{{messageName}}","messageName":"{{messageName}}","payload":{{payloadJson}}}""";

    private static StationSnapshotDto BuildSnapshot()
    {
        var tenantId = Guid.NewGuid();
        var branchId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var snapshot = new StationSnapshotDto(
            Guid.NewGuid(), Guid.NewGuid(), tenantId, branchId, "S1E1", 1, now, string.Empty,
            new BranchProfileDto(branchId, tenantId, "BR1", "فرع الاختبار", "01000000000", "شارع الاختبار", "300000000000003", "EGP", 2, "Africa/Cairo"),
            [],
            [],
            [],
            [],
            new SnapshotOperationalLimitsDto("S1E1", 72, 500, 1_000_000, now));
        // The same canonical form EncryptedLocalStationStore.VerifySnapshotChecksum hashes.
        var canonical = JsonSerializer.Serialize(new
        {
            snapshot.StationId, snapshot.TenantId, snapshot.BranchId, snapshot.StationEpoch, snapshot.BranchProfile,
            snapshot.AuthorizedWorkers, snapshot.CatalogDevices, snapshot.CatalogParts, snapshot.DocumentTemplates, snapshot.OperationalLimits
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return snapshot with { ChecksumSha256 = StationRules.CalculateSha256Checksum(canonical) };
    }

    public void Dispose()
    {
        StationStore.Dispose();
        SnapshotStore.Dispose();
        AttachmentStore.Dispose();
        WorkspaceStore.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
