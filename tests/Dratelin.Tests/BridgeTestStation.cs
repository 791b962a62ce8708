/*
 * Composes a full desktop station for bridge tests and exposes its parts as properties, together
 * with message and lease helpers. The constructor only wires objects together under a fresh
 * temporary folder. CreateAsync then initializes the stores in order and seeds the snapshot;
 * because the constructor is private, CreateAsync is the only way in. Tests post through AskAsync
 * or LoginAsync, which look up each name's purpose in the dispatcher's own allow-list. Leases are
 * signed with a key pair whose public half the lease manager was given, and Dispose tears
 * everything down and deletes the folder.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Bridge;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Printing;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Desktop.Runtime.Workers;
using Dratelin.Rules;
using Dratelin.Rules.Security;
using Dratelin.Stubs.CloudStandIn;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// A station composed the way Program.cs and MainWindow compose it, over real encrypted stores in
/// a temporary folder: trusted time, a lease manager trusting a test-made P-256 key, the operation
/// store, and sync over an HttpClient answered in-process by the cloud stand-in. The dispatcher
/// gets the arguments of MainWindow's station overload, or of its workspace-store overload (every
/// station service null). Only a station created unenrolled also gets an enrollment client over
/// that HttpClient: the one the dispatcher makes itself dials the real network.
/// </summary>
internal sealed class BridgeTestStation : IDisposable
{
    /// <summary>
    /// The same page address BridgeEnvelopeTests treats as trusted; AskAsync posts every message as
    /// coming from it.
    /// </summary>
    public const string Sender = "https://app.dratelin.local/operations/operations-embed.html";
    /// <summary>
    /// Base address for the station's HttpClient; requests to it are answered by Cloud inside the
    /// process.
    /// </summary>
    public const string CloudUrl = "https://203.0.113.10";
    /// <summary>
    /// These PINs are what the Argon2id hashes in Workers are made from, so a login with them
    /// matches; LoginAsync defaults to the cashier's.
    /// </summary>
    public const string CashierPin = "1234";
    public const string SupervisorPin = "5678";

    /// <summary>
    /// Shared by all instances. AskAsync indexes it by message name, so a name outside the
    /// allow-list throws KeyNotFoundException before anything is posted.
    /// </summary>
    private static readonly Dictionary<string, string> Purposes = (Dictionary<string, string>)typeof(DesktopBridgeDispatcher)
        .GetField("AllowedMessagePurposes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// A new folder per station keeps concurrent tests apart; Dispose deletes it with everything in
    /// it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dratelin-bridge-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The lease manager is given this key's public half in the constructor, and SignLease signs
    /// with its private half unless another key is passed.
    /// </summary>
    private readonly ECDsa _leaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly StationIsolatedDatabaseKeys _keys;

    private BridgeTestStation(bool workspaceMode, bool unenrolled, IWindowsPrinterDiscoveryAndSpooler? printer)
    {
        var security = Path.Combine(_root, "security");
        // Every store below takes its key from this set. The workspace store reuses StationDbKey
        // and TrustedTimeHmacKey rather than having keys of its own.
        _keys = new DesktopStationKeyMaterialManager(security, new TestSecretProtector()).LoadOrCreateIsolatedDatabaseKeys();
        StationStore = new EncryptedLocalStationStore(Path.Combine(_root, "station.db"), _keys.StationDbKey);
        SnapshotStore = new StationSnapshotStore(Path.Combine(_root, "snapshot.db"), _keys.SnapshotDbKey);
        Operations = new LocalOperationStore(Path.Combine(_root, "operations.db"), _keys.OperationsDbKey);
        AttachmentStore = new EncryptedAttachmentStagingStore(Path.Combine(_root, "staged-attachments"), _keys.AttachmentAesGcmKey);
        EnrollmentManager = new StationEnrollmentManager(security, new TestSecretProtector());
        Time = new TrustedTimeTracker(Path.Combine(_root, "time.db"), _keys.TimeDbKey, _keys.TrustedTimeHmacKey);
        // The lease manager holds the time tracker, so Time is built first and is also initialized
        // before it in CreateAsync.
        Leases = new StationLeaseManager(Path.Combine(_root, "lease.db"), _keys.LeaseDbKey, _keys.LeaseIntegrityHmacKey, Time, _leaseKey.ExportSubjectPublicKeyInfoPem());
        // Cloud is a property initializer, so it exists before this constructor body runs. The
        // trailing slash lets relative request paths append to the base instead of replacing its
        // last segment.
        Http = new HttpClient(Cloud) { BaseAddress = new Uri(CloudUrl + "/") };
        // Sync goes through the same in-process HttpClient, station store and enrollment manager
        // the station itself uses.
        Sync = new DesktopBackgroundSyncCoordinator(new StationSyncClient(Http, StationStore, EnrollmentManager), StationStore, Leases);
        SessionManager = new DesktopWorkerSessionManager(StationStore, timeProvider: null, Time);
        // Built in both modes, because CreateAsync initializes it and Dispose disposes it
        // whichever overload the dispatcher got.
        WorkspaceStore = new SqlCipherSpikeWorkspaceStore(Path.Combine(_root, "sqlcipher", "station-spike.db"), _keys.StationDbKey, _keys.TrustedTimeHmacKey);
        // Workspace mode passes the store and null for every station service, printer included, so
        // the printer argument only has effect in station mode. Station mode passes null for the
        // store and the services built above.
        Dispatcher = workspaceMode
            ? new DesktopBridgeDispatcher(
                WorkspaceStore, new SampleDocumentPrintEngine("Segoe UI"), null, "1.0.0", null,
                null, null, null, null, null, null, null, null, null, null, null, null)
            : new DesktopBridgeDispatcher(
                null, new SampleDocumentPrintEngine("Segoe UI"), null, "1.0.0", null,
                EnrollmentManager, SnapshotStore, SessionManager, Leases, Time, Operations,
                AttachmentStore, StationStore, unenrolled ? new StationEnrollmentClient(EnrollmentManager, StationStore, Http, snapshotStore: SnapshotStore) : null,
                printer, null, Sync);
    }

    public CloudStandInHandler Cloud { get; } = new();
    public HttpClient Http { get; }
    public EncryptedLocalStationStore StationStore { get; }
    public StationSnapshotStore SnapshotStore { get; }
    public LocalOperationStore Operations { get; }
    public EncryptedAttachmentStagingStore AttachmentStore { get; }
    public StationEnrollmentManager EnrollmentManager { get; }
    public TrustedTimeTracker Time { get; }
    public StationLeaseManager Leases { get; }
    public DesktopBackgroundSyncCoordinator Sync { get; }
    public DesktopWorkerSessionManager SessionManager { get; }
    public SqlCipherSpikeWorkspaceStore WorkspaceStore { get; }
    public DesktopBridgeDispatcher Dispatcher { get; }
    /// <summary>
    /// Built per instance with fresh station, tenant and branch ids. The Workers and Parts inside
    /// it are static, so every station shares the same worker and part ids.
    /// </summary>
    public StationSnapshotDto Snapshot { get; } = BuildSnapshot();

    /// <summary>
    /// Starts the stores in MainWindow's order; an unenrolled station gets no snapshot, since only
    /// enrollment brings one.
    /// </summary>
    public static async Task<BridgeTestStation> CreateAsync(bool workspaceMode = false, bool unenrolled = false, IWindowsPrinterDiscoveryAndSpooler? printer = null)
    {
        // Each store is awaited in turn, so a failing initialization surfaces from CreateAsync
        // before a test body runs.
        var station = new BridgeTestStation(workspaceMode, unenrolled, printer);
        await station.StationStore.InitializeAsync();
        await station.WorkspaceStore.InitializeAsync();
        await station.SnapshotStore.InitializeAsync();
        await station.Operations.InitializeAsync();
        // Trusted time is seeded with the machine's current UTC clock.
        await station.Time.InitializeAsync(DateTimeOffset.UtcNow);
        await station.Leases.InitializeAsync();
        if (!unenrolled)
        {
            // The station store is initialized by this point. The checksum set in BuildSnapshot
            // has to match the store's own check for the snapshot to apply.
            await station.StationStore.ApplySnapshotAsync(station.Snapshot);
        }

        return station;
    }

    /// <summary>
    /// The envelope the embedded UI posts; each part can be swapped to take one refusal path.
    /// </summary>
    public static string Envelope(string messageName, string purpose, string payloadJson = "{}",
        string schemaVersion = "1.0", string channel = "dratelin.operations.bridge", string origin = "https://app.dratelin.local") =>
        $$"""{"schemaVersion":"{{schemaVersion}}","channel":"{{channel}}","purpose":"{{purpose}}","origin":"{{origin}}","correlationId":"c-{{messageName}}","messageName":"{{messageName}}","payload":{{payloadJson}}}""";

    /// <summary>
    /// Posts one message under its allowed purpose, checks the reply is an accepted "ok" envelope
    /// for it, and returns the handler's result.
    /// </summary>
    public async Task<JsonElement> AskAsync(string messageName, object? payload = null)
    {
        // Web serializer options give camelCase names, so a member PaperWidthMm goes out as
        // paperWidthMm, and a null payload becomes an empty object. Envelope inserts values
        // unescaped, so message names must not contain quotes.
        var outcome = await Dispatcher.HandleIncomingMessageAsync(
            Envelope(messageName, Purposes[messageName], JsonSerializer.Serialize(payload ?? new { }, JsonSerializerOptions.Web)), Sender);
        using var reply = JsonDocument.Parse(outcome.ResponseJson);
        // The reply text is the assertion message, so a refusal shows its code and Arabic message
        // in the test failure.
        Assert.True(outcome.Accepted, outcome.ResponseJson);
        // Status and message name are checked as one tuple, so a reply for another message fails
        // even when its status is ok.
        Assert.Equal(("ok", messageName), (reply.RootElement.GetProperty("status").GetString(), reply.RootElement.GetProperty("messageName").GetString()));
        // The element is cloned because the reply document is disposed on return. A reply without
        // a payload gives default, whose ValueKind is Undefined.
        return reply.RootElement.TryGetProperty("payload", out var result) ? result.Clone() : default;
    }

    /// <summary>
    /// The defaults log in the cashier; pass SupervisorPin with username mona for the supervisor.
    /// </summary>
    public Task<JsonElement> LoginAsync(string username = "ahmed", string pin = CashierPin) =>
        AskAsync("worker.login", new { username, pin });

    /// <summary>
    /// A lease for this station signed as the cloud signs it, with the test-held private key;
    /// the allowed actions cover every write the bridge checks.
    /// </summary>
    public StationLeaseContract SignLease(Guid? stationId = null, Guid? tenantId = null, Guid? branchId = null, ECDsa? key = null)
    {
        // Issued one minute in the past so the lease is already in force; every later time is days
        // ahead of now.
        var now = DateTimeOffset.UtcNow;
        // Ids default to this station's snapshot. Passing other ids builds a lease for another
        // station, and passing another key gives a signature that does not match the public key
        // the lease manager holds.
        var lease = new StationLeaseContract(
            Guid.NewGuid(), stationId ?? Snapshot.StationId, tenantId ?? Snapshot.TenantId, branchId ?? Snapshot.BranchId, null, "S1E1",
            "Writing", "test-key", 1, now.AddMinutes(-1), now.AddDays(30), now.AddDays(3), now.AddDays(3), now.AddDays(5),
            100_000, 500_000, 0, 0m,
            ["REP.CREATE", "REP.UPDATE", "REP.STATUS", "REP.DELIVER", "REP.RECEIVE_PAYMENT", "POS.SALE", "ATT.ADD", "DOC.REPRINT"],
            string.Empty, string.Empty, "WritingAllowed", string.Empty);
        // The canonical payload is built from the record's own fields, so it agrees with the lease
        // returned. Any field change has to happen before this call, since the signature covers
        // this payload.
        var payload = LeaseAndQuotaRules.BuildCanonicalLeasePayloadV2(
            lease.LeaseId, lease.TenantId, lease.BranchId, lease.StationId, lease.StationEpoch, lease.LeaseKind, lease.KeyId,
            lease.PolicyVersion, lease.IssuedAtUtc, lease.SubscriptionEndsAtUtc, lease.OfflineLeaseExpiresAtUtc, lease.WritingCutoffUtc,
            lease.ReadCutoffUtc, lease.MaxCashPerOrderMinor, lease.MaxCashWindowMinor, lease.AllowedActions, lease.WorkerId,
            lease.OperationalStatus, lease.AllocatedStockQuantity);
        // Signature and CanonicalPayload start as empty strings and are filled in on a copy of the
        // record; the private key is handed over as PKCS#8 PEM.
        return lease with { Signature = LeaseAndQuotaRules.SignLeasePayload(payload, (key ?? _leaseKey).ExportPkcs8PrivateKeyPem()), CanonicalPayload = payload };
    }

    /// <summary>The branch's workers (a cashier and a supervisor, PINs hashed with small Argon2id settings) and parts.</summary>
    public static SnapshotWorkerDto[] Workers { get; } =
    [
        new(Guid.NewGuid(), "أحمد", "ahmed", "CASHIER", ["POS.SELL", "REP.INTAKE", "REP.WORK", "REP.DELIVER", "CASH.RECEIVE"],
            Argon2idCryptoEngine.HashSecret(CashierPin, memoryKiB: 64, iterations: 1, parallelism: 1)),
        new(Guid.NewGuid(), "منى", "mona", "SUPERVISOR", ["POS.OVERRIDE", "POS.SELL", "PRN.MANAGE"],
            Argon2idCryptoEngine.HashSecret(SupervisorPin, memoryKiB: 64, iterations: 1, parallelism: 1)),
    ];

    /// <summary>
    /// Static like Workers, so all stations share these two parts and their ids.
    /// </summary>
    public static SnapshotPartDto[] Parts { get; } =
    [
        new(Guid.NewGuid(), "P-1", "بطارية", 2500, "6281000000011", 4, 2000),
        new(Guid.NewGuid(), "P-2", "شاشة", 9000, "6281000000028", 1, 8000),
    ];

    private static StationSnapshotDto BuildSnapshot()
    {
        // The same tenant and branch ids go into both the snapshot and its branch profile, so the
        // two agree.
        var tenantId = Guid.NewGuid();
        var branchId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var snapshot = new StationSnapshotDto(
            Guid.NewGuid(), Guid.NewGuid(), tenantId, branchId, "S1E1", 1, now, string.Empty,
            new BranchProfileDto(branchId, tenantId, "BR1", "فرع الاختبار", "01000000000", "شارع الاختبار", "300000000000003", "EGP", 2, "Africa/Cairo"),
            Workers,
            [],
            Parts,
            [],
            new SnapshotOperationalLimitsDto("S1E1", 72, 500, 1_000_000, now));
        // The same canonical form EncryptedLocalStationStore.VerifySnapshotChecksum hashes.
        var canonical = JsonSerializer.Serialize(new
        {
            snapshot.StationId, snapshot.TenantId, snapshot.BranchId, snapshot.StationEpoch, snapshot.BranchProfile,
            snapshot.AuthorizedWorkers, snapshot.CatalogDevices, snapshot.CatalogParts, snapshot.DocumentTemplates, snapshot.OperationalLimits
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The checksum is computed while ChecksumSha256 is still empty and left out of the hashed
        // object, then set on a copy. Changing any hashed field afterwards would make the store's
        // check fail.
        return snapshot with { ChecksumSha256 = StationRules.CalculateSha256Checksum(canonical) };
    }

    public void Dispose()
    {
        // Sync is disposed first because it uses the HttpClient disposed next. The key set is
        // disposed after the stores that were given its keys.
        Sync.Dispose();
        Http.Dispose();
        Leases.Dispose();
        Time.Dispose();
        Operations.Dispose();
        StationStore.Dispose();
        SnapshotStore.Dispose();
        AttachmentStore.Dispose();
        WorkspaceStore.Dispose();
        _leaseKey.Dispose();
        _keys.Dispose();
        // Pooled SQLite connections can keep the database files open, which blocks deleting the
        // folder on Windows; clearing the pools closes them first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }
}
