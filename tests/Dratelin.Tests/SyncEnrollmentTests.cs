/*
 * Drives enrollment, upload, change-feed pull and background sync end to end against an in-process
 * cloud handler. The abstract base builds the key material, the encrypted station store, the
 * enrollment manager and an HttpClient whose handler is Cloud, all under one temporary directory.
 * EnrollAsync must run before any upload, pull or lease step, because those steps take the
 * station, tenant, branch and epoch from its result. Upload tests queue operations and then
 * rewrite one stored payload directly through SQLite to draw a rejection. Coordinator tests add a
 * lease manager that checks leases against a locally generated key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Enrollment;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Sync;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;
using Dratelin.Stubs.CloudStandIn;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// The station composed as Program.cs composes it, talking to the cloud stand-in through an
/// HttpClient under a public https address literal that the handler answers in-process.
/// </summary>
public abstract class SyncStationTestBase : IDisposable
{
    /// <summary>
    /// Http is built over the Cloud handler, so requests are answered in-process and this value
    /// only has to be a well-formed https base. EnrollAsync also passes it to the enrollment
    /// client.
    /// </summary>
    protected const string CloudUrl = "https://203.0.113.10";
    /// <summary>
    /// Each test instance gets its own fresh directory for the security folder and every database
    /// file, so no state carries over between tests. Dispose deletes the directory recursively.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("dratelin-sync-").FullName;
    protected readonly CloudStandInHandler Cloud = new();
    protected readonly StationIsolatedDatabaseKeys Keys;
    protected readonly EncryptedLocalStationStore Store;
    protected readonly StationEnrollmentManager Enrollment;
    protected readonly HttpClient Http;
    /// <summary>
    /// Extra disposables registered by derived tests. Dispose runs them before the base objects.
    /// LeaseManagerAsync inserts each lease manager at index 0, so it is disposed before the time
    /// tracker it was given.
    /// </summary>
    protected readonly List<IDisposable> Owned = new();

    protected SyncStationTestBase()
    {
        var protector = new TestSecretProtector();
        var security = Path.Combine(Dir, "security");
        // The key manager and the enrollment manager share this one protector. It holds its AES
        // key only in memory, so a second instance could not unprotect blobs the first one wrote.
        Keys = new DesktopStationKeyMaterialManager(security, protector).LoadOrCreateIsolatedDatabaseKeys();
        Store = new EncryptedLocalStationStore(Path.Combine(Dir, "station.db"), Keys.StationDbKey);
        Enrollment = new StationEnrollmentManager(security, protector);
        // Because the client is built over Cloud, Cloud answers every request. The enrollment
        // client and the sync clients all reuse this single HttpClient.
        Http = new HttpClient(Cloud) { BaseAddress = new Uri(CloudUrl + "/") };
    }

    /// <summary>
    /// The store is initialized first because enrollment writes the snapshot into it. A fresh code
    /// is issued on every call. A non-null pairingCode replaces that code, which is how the
    /// wrong-code test is refused while the issued code goes unused.
    /// </summary>
    protected async Task<StationEnrollmentClientResult> EnrollAsync(string? pairingCode = null)
    {
        await Store.InitializeAsync();
        // This branch, worker and part make up the snapshot returned at enrollment. The tests
        // later look up the worker by its lower-cased Latin name and find the part by code P-1.
        var branch = new BranchProfileDto(Guid.NewGuid(), Guid.NewGuid(), "RYD", "فرع الرياض", "0500000000", "الرياض", "300000000000003", "SAR", 2, "Asia/Riyadh");
        var issued = Cloud.IssuePairingCode(
            branch,
            [new SnapshotWorkerDto(Guid.NewGuid(), "أحمد", "Ahmad", "CASHIER", ["POS_SELL"])],
            [new SnapshotPartDto(Guid.NewGuid(), "P-1", "بطارية", 2500, "6281000000011", 4)]);
        using var client = new StationEnrollmentClient(Enrollment, Store, Http);
        return await client.ExecuteEnrollmentAsync(CloudUrl, branch.TenantId, pairingCode ?? issued.PairingCode, "كاشير 1");
    }

    /// <summary>
    /// Queues one RepairOrder operation under the enrolled identity. The dependencies are
    /// serialized as a JSON array of operation ids. The upload test relies on them to get blocked
    /// and review verdicts.
    /// </summary>
    protected Task EnqueueAsync(StationEnrollmentClientResult station, Guid operationId, string payloadJson, params Guid[] dependencies)
    {
        return Store.EnqueueSyncOperationAsync(
            operationId, Guid.NewGuid(), "RepairOrder", 1, Guid.NewGuid().ToString(), 1, DateTimeOffset.UtcNow,
            station.TenantId, station.BranchId, station.StationId, Guid.NewGuid(),
            JsonSerializer.Serialize(dependencies), payloadJson, "REP-ES1E1-000001", "استلام جهاز");
    }

    /// <summary>
    /// Publishes a CatalogPart upsert to the branch feed. After one accepted upload it arrives as
    /// sequence 2, and applying it adds part P-2 with price 9000 to the local catalog.
    /// </summary>
    protected void PublishCatalogPart(StationEnrollmentClientResult station)
    {
        Cloud.PublishChange(station.TenantId, station.BranchId, "CatalogPart", Guid.NewGuid(), "Upsert",
            """{"partCode":"P-2","displayName":"شاشة","sellingPriceMinor":9000,"quantityOnHand":2}""");
    }

    /// <summary>
    /// Owned objects are disposed first, then HTTP, the store and the keys. The directory is
    /// deleted last, once every object that opened files inside it has been released.
    /// </summary>
    public void Dispose()
    {
        Owned.ForEach(o => o.Dispose());
        Http.Dispose();
        Store.Dispose();
        Keys.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

public sealed class SyncEnrollmentTests : SyncStationTestBase
{
    [Fact]
    public async Task Enrollment_with_the_issued_code_applies_the_snapshot_and_saves_the_identity()
    {
        // Success must show up in every place enrollment writes: the identity and a non-empty
        // token in the enrollment manager, and the snapshot's worker, single part and branch in
        // the store.
        var result = await EnrollAsync();

        Assert.True(result.Succeeded, result.ErrorMessageAr);
        var saved = Enrollment.LoadEnrollment()!;
        // Comparing tuples checks all four identity fields in one assertion.
        Assert.Equal((result.StationId, result.TenantId, result.BranchId, result.StationEpoch), (saved.StationId, saved.TenantId, saved.BranchId, saved.StationEpoch));
        Assert.False(string.IsNullOrEmpty(saved.StationToken));
        Assert.NotNull(await Store.FindWorkerByUsernameAsync("ahmad"));
        Assert.Equal("P-1", Assert.Single(await Store.ListCatalogPartsAsync()).PartCode);
        Assert.Equal(result.BranchId, (await Store.LoadBranchProfileAsync())!.BranchId);
    }

    [Fact]
    public async Task Enrollment_with_a_wrong_code_fails_and_saves_nothing()
    {
        // The cloud refuses an unknown code. The result carries the Arabic message, no identity is
        // saved, and the snapshot's part never reaches the store, even though Store was
        // initialized.
        var result = await EnrollAsync("WRONG-CODE");

        Assert.False(result.Succeeded);
        Assert.Equal("كود الإقران غير صالح أو منتهي الصلاحية.", result.ErrorMessageAr);
        Assert.False(Enrollment.IsEnrolled);
        Assert.Empty(await Store.ListCatalogPartsAsync());
    }

    [Fact]
    public async Task Upload_judges_each_operation_saves_receipts_and_the_change_feed_is_applied()
    {
        var station = await EnrollAsync();
        // Each of the four operations is shaped to draw a different verdict. accepted has no
        // dependencies. rejected has its payload edited after hashing. blocked depends on
        // rejected. review depends on an id that was never queued.
        Guid accepted = Guid.NewGuid(), rejected = Guid.NewGuid(), blocked = Guid.NewGuid(), review = Guid.NewGuid();
        await EnqueueAsync(station, accepted, """{"status":"Received"}""");
        await EnqueueAsync(station, rejected, """{"amountMinor":1000}""");
        await EnqueueAsync(station, blocked, """{"amountMinor":500}""", rejected);
        await EnqueueAsync(station, review, """{"amountMinor":700}""", Guid.NewGuid());
        // This runs after EnqueueAsync has stored the payload hash, so the edited payload no
        // longer matches it.
        await EditQueuedPayloadAfterHashingAsync(rejected, """{"amountMinor":1}""");
        var sync = new StationSyncClient(Http, Store, Enrollment);

        // Uploads every pending operation in one batch and returns the counts for each outcome.
        var summary = await sync.UploadPendingOperationsAsync(station.TenantId, station.BranchId, station.StationId, Guid.NewGuid(), station.StationEpoch);

        // Record equality compares all five fields: 4 in total and 1 for each of the four
        // outcomes.
        Assert.Equal(new StationSyncBatchSummary(4, 1, 1, 1, 1), summary);
        Assert.Equal(4, summary.TotalProcessed);
        var receipts = (await Store.ListSyncReceiptsAsync()).ToDictionary(r => r.OperationId, r => r.Status);
        // Receipts are keyed by operation id, so the expected statuses follow the order of the ids
        // and not the order of the store listing.
        Assert.Equal(["Accepted", "Rejected", "BlockedByParentReview", "NeedsReview"], new[] { accepted, rejected, blocked, review }.Select(id => receipts[id]));
        // Only the accepted operation leaves the queue; the others stay under their outcome and
        // are not sent again.
        var queued = await Store.ListQueuedOperationsAsync();
        // Both sides are sorted, so the queue's listing order does not matter. Only the accepted
        // id is missing.
        Assert.Equal(new[] { rejected, blocked, review }.Order(), queued.Select(q => q.OperationId).Order());
        // The three rows that stay are no longer pending, so a later upload would not send them
        // again.
        Assert.Empty(await Store.ListPendingSyncOperationsAsync());

        PublishCatalogPart(station);
        // Pulling from sequence 0 at scope version 0 returns entry 1, the accepted operation's
        // payload echoed back, and entry 2, the part published just above.
        var feed = await sync.PullChangeFeedAsync(station.TenantId, station.BranchId, station.StationId, 0, 0);
        Assert.Equal([1L, 2L], feed.Entries.Select(e => e.SequenceNumber));
        Assert.Equal("""{"status":"Received"}""", feed.Entries[0].PayloadJson);
        await Store.ApplyChangeFeedEntriesAsync(feed.Entries);
        Assert.Contains(await Store.ListCatalogPartsAsync(), p => p.PartCode == "P-2" && p.SellingPriceMinor == 9000);
        // Pulling again from sequence 2 with the returned scope version yields nothing, so the
        // cursor excludes entries already seen.
        Assert.Empty((await sync.PullChangeFeedAsync(station.TenantId, station.BranchId, station.StationId, 2, feed.ScopeVersion)).Entries);
    }

    /// <summary>Edits the stored payload behind the store's back, so its saved hash no longer matches.</summary>
    private async Task EditQueuedPayloadAfterHashingAsync(Guid operationId, string payloadJson)
    {
        // With pooling off, disposing the connection really closes it, so no open handle is left
        // on the store's database file.
        await using var db = new SqliteConnection($"Data Source={Store.DatabaseFilePath};Pooling=False");
        db.Open();
        await using var key = db.CreateCommand();
        key.CommandText = $"PRAGMA key = \"x'{Convert.ToHexString(Keys.StationDbKey)}'\"; PRAGMA cipher_compatibility = 4;";
        key.ExecuteNonQuery();
        await using var edit = db.CreateCommand();
        edit.CommandText = "UPDATE local_sync_queue SET payload_json = $payload WHERE operation_id = $id;";
        edit.Parameters.AddWithValue("$payload", payloadJson);
        edit.Parameters.AddWithValue("$id", operationId.ToString());
        // Exactly one row must change, which confirms that the queue stores the operation id in
        // its string form.
        Assert.Equal(1, edit.ExecuteNonQuery());
    }
}

/// <summary>
/// Needs the real TrustedTimeTracker, StationLeaseManager and lease signature crypto (skeletons on
/// the branch where these tests were written); the lease is signed with a key made here.
/// </summary>
public sealed class SyncCoordinatorTests : SyncStationTestBase
{
    /// <summary>
    /// Signs leases locally. Only the public key PEM reaches the lease manager, so SignedLease has
    /// to sign with this same key.
    /// </summary>
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Added to Owned so that the base class's Dispose releases it.
    /// </summary>
    public SyncCoordinatorTests() => Owned.Add(_signingKey);

    [Fact]
    public async Task Coordinator_sync_now_uploads_the_queue_and_applies_the_change_feed()
    {
        var station = await EnrollAsync();
        var leases = await LeaseManagerAsync();
        // The coordinator needs an active lease before it syncs, as the missing-lease test shows,
        // so one is applied before anything is queued.
        Assert.True(await leases.ApplyLeaseAsync(SignedLease(station.StationId, station.TenantId, station.BranchId, station.StationEpoch), default));
        PublishCatalogPart(station);
        await EnqueueAsync(station, Guid.NewGuid(), """{"status":"Received"}""");
        // TriggerSyncNowAsync runs one upload-and-pull pass without StartAsync, so the state
        // afterwards reports not running.
        using var coordinator = new DesktopBackgroundSyncCoordinator(new StationSyncClient(Http, Store, Enrollment), Store, leases);

        var summary = await coordinator.TriggerSyncNowAsync(default);

        // One operation was uploaded. Afterwards the coordinator is not running, its last sync
        // succeeded and nothing is pending.
        Assert.Equal(1, summary!.TotalProcessed);
        Assert.Equal((false, true, 0), (coordinator.CurrentState.IsRunning, coordinator.CurrentState.LastSyncSucceeded, coordinator.CurrentState.PendingCount));
        Assert.Contains(await Store.ListCatalogPartsAsync(), p => p.PartCode == "P-2");
        // The stored cursor of 2 covers the echoed operation (1) and the published part (2).
        Assert.Equal(2, await Store.GetLastPulledSequenceAsync());
    }

    [Fact]
    public async Task Coordinator_reports_a_missing_lease_and_survives_an_unreachable_server()
    {
        await Store.InitializeAsync();
        // Uses random ids instead of enrolling, so the cloud does not know this station. The
        // unreachable handler means no request arrives anyway.
        var station = new StationEnrollmentClientResult(true, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "RYD-ST01", "S1E1");
        await EnqueueAsync(station, Guid.NewGuid(), """{"status":"Received"}""");
        var leases = await LeaseManagerAsync();
        // Every send fails with HttpRequestException, so the pass fails the same way an
        // unreachable server would.
        using var unreachable = new HttpClient(new UnreachableHandler()) { BaseAddress = new Uri(CloudUrl + "/") };
        using var coordinator = new DesktopBackgroundSyncCoordinator(new StationSyncClient(unreachable, Store, Enrollment), Store, leases);
        DesktopSyncStateSnapshot? reported = null;
        // Keeps the latest snapshot raised, so it can be compared with the final state.
        coordinator.StateChanged += s => reported = s;

        // Without a lease the pass returns null, the Arabic status reports that no active lease
        // exists, and the queued operation stays pending.
        Assert.Null(await coordinator.TriggerSyncNowAsync(default));
        Assert.StartsWith("لا يوجد تفويض نشط", coordinator.CurrentState.StatusMessageAr);
        Assert.Equal(1, coordinator.CurrentState.PendingCount);

        // With a lease applied and the coordinator started, the pass still returns null because
        // every request fails: the coordinator is running, the last sync failed, and one operation
        // is pending under the Arabic server-error status.
        Assert.True(await leases.ApplyLeaseAsync(SignedLease(station.StationId, station.TenantId, station.BranchId, station.StationEpoch), default));
        await coordinator.StartAsync();
        Assert.Null(await coordinator.TriggerSyncNowAsync(default));
        Assert.Equal((true, false, 1), (coordinator.CurrentState.IsRunning, coordinator.CurrentState.LastSyncSucceeded, coordinator.CurrentState.PendingCount));
        Assert.StartsWith("تعذرت المزامنة مع الخادم السحابي", coordinator.CurrentState.StatusMessageAr);

        await coordinator.StopAsync(default);
        Assert.False(coordinator.CurrentState.IsRunning);
        // The snapshot raised last is equal to CurrentState after stopping, so stopping raised the
        // not-running state through StateChanged.
        Assert.Equal(coordinator.CurrentState, reported);
    }

    /// <summary>
    /// Builds the tracker and the lease manager over time.db and lease.db in Dir, using the shared
    /// key material. Both are registered in Owned for disposal.
    /// </summary>
    private async Task<StationLeaseManager> LeaseManagerAsync()
    {
        var time = new TrustedTimeTracker(Path.Combine(Dir, "time.db"), Keys.TimeDbKey, Keys.TrustedTimeHmacKey);
        Owned.Add(time);
        // The tracker is seeded with the machine clock, so leases issued around
        // DateTimeOffset.UtcNow fall inside its trusted time.
        await time.InitializeAsync(DateTimeOffset.UtcNow);
        var leases = new StationLeaseManager(Path.Combine(Dir, "lease.db"), Keys.LeaseDbKey, Keys.LeaseIntegrityHmacKey, time, _signingKey.ExportSubjectPublicKeyInfoPem());
        Owned.Insert(0, leases);
        await leases.InitializeAsync();
        return leases;
    }

    /// <summary>
    /// The payload and the contract are built from the same values, and then the payload is signed.
    /// Any field that differed between the two would make the manager refuse the lease.
    /// </summary>
    private StationLeaseContract SignedLease(Guid stationId, Guid tenantId, Guid branchId, string epoch)
    {
        var now = DateTimeOffset.UtcNow;
        var leaseId = Guid.NewGuid();
        string[] actions = ["POS_SELL"];
        // The lease is valid from one minute ago for 30 days. Offline expiry and the writing
        // cutoff are at 3 days and the read cutoff at 5 days. Caps are 100,000 per order and
        // 500,000 per window.
        var payload = LeaseAndQuotaRules.BuildCanonicalLeasePayloadV2(
            leaseId, tenantId, branchId, stationId, epoch, "Writing", "test-key", 1, now.AddMinutes(-1), now.AddDays(30),
            now.AddDays(3), now.AddDays(3), now.AddDays(5), 100_000, 500_000, actions, null, "WritingAllowed", 0m);
        return new StationLeaseContract(
            leaseId, stationId, tenantId, branchId, null, epoch, "Writing", "test-key", 1, now.AddMinutes(-1), now.AddDays(30),
            now.AddDays(3), now.AddDays(3), now.AddDays(5), 100_000, 500_000, 0, 0m, actions,
            LeaseAndQuotaRules.SignLeasePayload(payload, _signingKey.ExportPkcs8PrivateKeyPem()), payload, "WritingAllowed", string.Empty);
    }

    /// <summary>
    /// Fails every send with HttpRequestException without any network access.
    /// </summary>
    private sealed class UnreachableHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromException<HttpResponseMessage>(new HttpRequestException("No route to host."));
        }
    }
}
