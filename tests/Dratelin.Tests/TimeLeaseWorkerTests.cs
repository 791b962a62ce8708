/*
 * Exercises the trusted time chain, the signed station lease and worker PIN sessions over real
 * encrypted SQLite files in a temporary directory for each test instance. Each tracker starts from
 * an explicit observed time, and the lease and session managers are given that tracker, so tests
 * move time by restarting the tracker at a new instant. Lease builds the contract values,
 * SignLease signs them with a key pair made here, and the manager checks the signature against the
 * public key alone. ExecuteSqlAsync opens a database with its raw key to rewrite stored rows, so
 * the tests can check that the next start catches the change.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Security;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Desktop.Runtime.Workers;
using Dratelin.Rules;
using Dratelin.Rules.Security;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dratelin.Tests;

/// <summary>
/// Trusted time, the station lease and worker sessions, built over real encrypted files the way
/// Program.cs composes them. The lease key pair is generated here; only its public half reaches
/// the station.
/// </summary>
public sealed class TimeLeaseWorkerTests : IDisposable
{
    // Far from the machine clock, so passing tests show the tracker never reads the system clock.
    private static readonly DateTimeOffset T0 = new(2031, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every database and the security folder live under this one directory, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dratelin-tlw-" + Guid.NewGuid().ToString("N"));
    private readonly StationIsolatedDatabaseKeys _keys;
    /// <summary>
    /// Only the public half of this key is passed to the lease manager. The private half is used
    /// only by SignLease.
    /// </summary>
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Every lease built here carries this station and tenant, so the manager accepts them. Each
    /// lease gets a fresh branch id.
    /// </summary>
    private readonly Guid _stationId = Guid.NewGuid();
    private readonly Guid _tenantId = Guid.NewGuid();

    public TimeLeaseWorkerTests()
    {
        // A new protector is enough because these keys are created and used within this one
        // instance.
        _keys = new DesktopStationKeyMaterialManager(Path.Combine(_dir, "security"), new TestSecretProtector()).LoadOrCreateIsolatedDatabaseKeys();
    }

    /// <summary>
    /// Clearing the pools closes any pooled SQLite connection that could still hold a file open
    /// while the directory is deleted.
    /// </summary>
    public void Dispose()
    {
        _keys.Dispose();
        _signingKey.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task TrustedTime_FirstStartIsTrustedAndLaterStartExtendsTheChain()
    {
        TrustedTimeRecord first;
        // The first start on an empty chain writes record 1 at T0 and trusts it. Trusted now stays
        // within one minute of T0 during the test.
        using (var tracker = await StartTrackerAsync(T0))
        {
            Assert.True(tracker.IsTimeTrusted);
            Assert.False(tracker.RollbackDetected);
            first = tracker.LatestRecord!;
            Assert.Equal(1, first.SequenceIndex);
            Assert.InRange(tracker.GetTrustedUtcNow()!.Value, T0, T0.AddMinutes(1));
        }

        // A restart five hours later appends record 2, whose PreviousHash equals record 1's
        // CurrentHash. That is how the chain is linked.
        using var later = await StartTrackerAsync(T0.AddHours(5));
        Assert.True(later.IsTimeTrusted);
        Assert.Equal(2, later.LatestRecord!.SequenceIndex);
        Assert.Equal(first.CurrentHash, later.LatestRecord.PreviousHash);
        Assert.InRange(later.GetTrustedUtcNow()!.Value, T0.AddHours(5), T0.AddHours(5).AddMinutes(1));
    }

    [Fact]
    public async Task TrustedTime_ClockMovedBackIsReportedAndAppendsNothing()
    {
        (await StartTrackerAsync(T0)).Dispose();

        // Observing T0 − 1 h after a record at T0 counts as a rollback. Time is untrusted,
        // GetTrustedUtcNow returns null, and the latest record is still the one at T0, so nothing
        // was appended.
        using (var rolledBack = await StartTrackerAsync(T0.AddHours(-1)))
        {
            Assert.False(rolledBack.IsTimeTrusted);
            Assert.True(rolledBack.RollbackDetected);
            Assert.False(string.IsNullOrWhiteSpace(rolledBack.FailureReason));
            Assert.Null(rolledBack.GetTrustedUtcNow());
            Assert.Equal(T0, rolledBack.LatestRecord!.RecordedAtUtc);
        }

        // A start at T0 + 1 h, past the last record, is trusted again and becomes record 2,
        // because the rolled-back start did not use an index.
        using var corrected = await StartTrackerAsync(T0.AddHours(1));
        Assert.True(corrected.IsTimeTrusted);
        Assert.Equal(2, corrected.LatestRecord!.SequenceIndex);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TrustedTime_EditedChainRowIsDetected(bool attackerRecomputesHash)
    {
        (await StartTrackerAsync(T0)).Dispose();
        (await StartTrackerAsync(T0.AddHours(2))).Dispose();

        // Moving the last record forward would let a later clock rollback pass unnoticed. The hash
        // algorithm is public, so the realistic attacker rehashes; only the keyed tag then fails.
        var movedTo = T0.AddDays(30);
        // Reads the row's other fields so the recomputed hash covers the same inputs with only the
        // time changed. Only the second UPDATE writes that hash.
        await ExecuteSqlAsync("time.db", _keys.TimeDbKey, async conn =>
        {
            await using var read = conn.CreateCommand();
            read.CommandText = "SELECT monotonic_ticks, session_id, previous_hash FROM trusted_time_chain WHERE sequence_index = 2;";
            await using var reader = await read.ExecuteReaderAsync();
            await reader.ReadAsync();
            var hash = LeaseAndQuotaRules.ComputeTimeChainHash(2, movedTo, reader.GetInt64(0), reader.GetString(1), reader.GetString(2));
            // The reader is closed before the update runs on the same connection.
            await reader.DisposeAsync();
            await using var update = conn.CreateCommand();
            update.CommandText = attackerRecomputesHash
                ? "UPDATE trusted_time_chain SET recorded_at_utc = $at, current_hash = $hash WHERE sequence_index = 2;"
                : "UPDATE trusted_time_chain SET recorded_at_utc = $at WHERE sequence_index = 2;";
            update.Parameters.AddWithValue("$at", movedTo.ToString("O"));
            update.Parameters.AddWithValue("$hash", hash);
            await update.ExecuteNonQueryAsync();
        });

        // Starting at T0 + 31 d is after the moved record, yet in both cases the chain is refused:
        // time is untrusted and no latest record is exposed.
        using var tracker = await StartTrackerAsync(T0.AddDays(31));
        Assert.False(tracker.IsTimeTrusted);
        Assert.True(tracker.RollbackDetected);
        Assert.False(string.IsNullOrWhiteSpace(tracker.FailureReason));
        Assert.Null(tracker.LatestRecord);
    }

    [Fact]
    public async Task Lease_SignedLeaseAppliesIsActiveAndSurvivesRestart()
    {
        // Version 3 is issued at T0 − 7 min, so it is valid at T0. With no lease the status is
        // Locked. Once applied, the status is Active at trusted now.
        var lease = SignLease(Lease(policyVersion: 3));
        using (var tracker = await StartTrackerAsync(T0))
        using (var manager = await StartLeaseManagerAsync(tracker))
        {
            Assert.Null(manager.ActiveLease);
            Assert.Equal(LeaseOperationalStatus.Locked, manager.EvaluateStatus(T0));
            Assert.True(await manager.ApplyLeaseAsync(lease, CancellationToken.None));
            Assert.Equal(LeaseOperationalStatus.Active, manager.EvaluateStatus(tracker.GetTrustedUtcNow()!.Value));
        }

        // A new tracker and manager five minutes later reload the same lease from lease.db, and it
        // is still Active.
        using var tracker2 = await StartTrackerAsync(T0.AddMinutes(5));
        using var reopened = await StartLeaseManagerAsync(tracker2);
        Assert.Equal(lease.LeaseId, reopened.ActiveLease!.LeaseId);
        Assert.Equal(LeaseOperationalStatus.Active, reopened.EvaluateStatus(tracker2.GetTrustedUtcNow()!.Value));
    }

    [Theory]
    [InlineData("tamperedPayload")]
    [InlineData("otherStation")]
    [InlineData("olderPolicy")]
    public async Task Lease_RefusedLeaseLeavesTheActiveOneInPlace(string variant)
    {
        using var tracker = await StartTrackerAsync(T0);
        using var manager = await StartLeaseManagerAsync(tracker);
        var active = SignLease(Lease(policyVersion: 3));
        Assert.True(await manager.ApplyLeaseAsync(active, CancellationToken.None));

        // Each candidate fails for its own reason. tamperedPayload changes a cap after signing, so
        // the contract no longer matches the signed payload. otherStation is properly signed but
        // names another station. The fallback has policy version 2, below the active 3.
        var candidate = variant switch
        {
            "tamperedPayload" => SignLease(Lease(policyVersion: 4)) with { MaxCashWindowMinor = 99_999_999 },
            "otherStation" => SignLease(Lease(policyVersion: 4) with { StationId = Guid.NewGuid() }),
            _ => SignLease(Lease(policyVersion: 2)),
        };

        // A refused lease returns false and leaves the earlier lease active.
        Assert.False(await manager.ApplyLeaseAsync(candidate, CancellationToken.None));
        Assert.Equal(active.LeaseId, manager.ActiveLease!.LeaseId);
    }

    [Fact]
    public async Task Lease_ExpiredLeaseAllowsOnlyReprintInGraceThenLocks()
    {
        using var tracker = await StartTrackerAsync(T0);
        using var manager = await StartLeaseManagerAsync(tracker);
        // Writing ends at T0 + 1 h and reading at T0 + 3 h.
        Assert.True(await manager.ApplyLeaseAsync(SignLease(Lease(policyVersion: 1, writingCutoff: T0.AddHours(1), readCutoff: T0.AddHours(3))), CancellationToken.None));

        // At T0 + 2 h, between the two cutoffs, the status is ReadOnlyGrace. Cash is refused with
        // a message, but a reprint audit is still recorded.
        var inGrace = T0.AddHours(2);
        Assert.Equal(LeaseOperationalStatus.ReadOnlyGrace, manager.EvaluateStatus(inGrace));
        Assert.False(manager.TryConsumeCash(100, inGrace, out var graceError));
        Assert.False(string.IsNullOrWhiteSpace(graceError));
        Assert.True(await manager.RecordReprintAuditAsync(Guid.NewGuid(), "RC-1-000001", Guid.NewGuid(), "نسخة للعميل", inGrace, CancellationToken.None));

        // At T0 + 4 h, past the read cutoff, the status is Locked and a reprint audit is refused
        // as well.
        var afterRead = T0.AddHours(4);
        Assert.Equal(LeaseOperationalStatus.Locked, manager.EvaluateStatus(afterRead));
        Assert.False(await manager.RecordReprintAuditAsync(Guid.NewGuid(), "RC-1-000002", Guid.NewGuid(), "نسخة للعميل", afterRead, CancellationToken.None));
    }

    [Fact]
    public async Task Lease_EditedStoredRowIsRefusedAtLoad()
    {
        using (var tracker = await StartTrackerAsync(T0))
        using (var manager = await StartLeaseManagerAsync(tracker))
        {
            Assert.True(await manager.ApplyLeaseAsync(SignLease(Lease(policyVersion: 1)), CancellationToken.None));
        }

        // Raises the stored window cap from 8,000 to 8,000,000 inside the JSON. Exactly one row
        // must match, which shows the field is stored in this exact text form.
        await ExecuteSqlAsync("lease.db", _keys.LeaseDbKey, async conn =>
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE station_lease SET lease_json = replace(lease_json, '\"maxCashWindowMinor\":8000', '\"maxCashWindowMinor\":8000000');";
            Assert.Equal(1, await cmd.ExecuteNonQueryAsync());
        });

        using var tracker2 = await StartTrackerAsync(T0.AddMinutes(1));
        using var reopened = await StartLeaseManagerAsync(tracker2);
        // The edited row is not loaded, so there is no active lease and the status falls back to
        // Locked.
        Assert.Null(reopened.ActiveLease);
        Assert.Equal(LeaseOperationalStatus.Locked, reopened.EvaluateStatus(T0.AddMinutes(1)));
    }

    [Fact]
    public async Task Lease_CashStopsAtPerOrderAndWindowCapsAndTheWindowPersists()
    {
        var lease = SignLease(Lease(policyVersion: 1));
        using (var tracker = await StartTrackerAsync(T0))
        using (var manager = await StartLeaseManagerAsync(tracker))
        {
            Assert.True(await manager.ApplyLeaseAsync(lease, CancellationToken.None));
            // Lease caps are 5,000 per order and 8,000 per window. 5,001 fails the per-order cap
            // and 5,000 passes. Another 4,000 would reach 9,000 and fails the window cap. 3,000
            // reaches exactly 8,000 and passes.
            Assert.False(manager.TryConsumeCash(5_001, T0, out var perOrderError));
            Assert.Contains("العملية الواحدة", perOrderError);
            Assert.True(manager.TryConsumeCash(5_000, T0, out _));
            Assert.False(manager.TryConsumeCash(4_000, T0, out var windowError));
            Assert.Contains("السقف الإجمالي", windowError);
            Assert.True(manager.TryConsumeCash(3_000, T0, out _));
        }

        using var tracker2 = await StartTrackerAsync(T0.AddMinutes(1));
        using var reopened = await StartLeaseManagerAsync(tracker2);
        // The 8,000 consumed before the restart was persisted in lease.db.
        Assert.Equal(8_000, reopened.ActiveLease!.ConsumedCashWindowMinor);
        // Replaying the same signed lease must not hand back the spent window.
        Assert.True(await reopened.ApplyLeaseAsync(lease, CancellationToken.None));
        // After the same lease is reapplied, the window still counts 8,000 consumed, so even 1
        // more is refused.
        Assert.False(reopened.TryConsumeCash(1, T0.AddMinutes(1), out _));
    }

    [Fact]
    public async Task Workers_LoginWithPinAndSwitchIsolateDraftsAndKeepTheQueue()
    {
        using var tracker = await StartTrackerAsync(T0);
        using var station = await StartStationWithWorkersAsync();
        // Passing the tracker with no timeProvider makes lockout times follow trusted time, which
        // the lockout test checks against T0.
        var sessions = new DesktopWorkerSessionManager(station, timeProvider: null, tracker);

        // The username is matched case-insensitively: "Ahmed" logs in and the session reports the
        // stored lower-case name.
        Assert.True(await sessions.LoginWorkerAsync("Ahmed", "1234"));
        Assert.Equal("ahmed", sessions.ActiveSession!.Username);
        sessions.SaveActiveDraft("{\"customer\":\"محمد\"}");

        // Switching workers keeps the current worker's draft aside. The new session starts with no
        // draft, and switching back restores the saved one.
        var toSara = await sessions.SwitchWorkerAsync("sara", "5678");
        Assert.True(toSara.Succeeded);
        Assert.Equal("sara", toSara.ActiveSession.Username);
        Assert.Null(sessions.ActiveDraftJson);

        var back = await sessions.SwitchWorkerAsync("ahmed", "1234");
        Assert.True(back.Succeeded);
        Assert.Equal("{\"customer\":\"محمد\"}", sessions.ActiveDraftJson);
    }

    [Fact]
    public async Task Workers_FiveWrongPinsLockTheWorkerOutOnTrustedTime()
    {
        using var tracker = await StartTrackerAsync(T0);
        using var station = await StartStationWithWorkersAsync();
        var sessions = new DesktopWorkerSessionManager(station, timeProvider: null, tracker);

        // Each wrong PIN adds to the failure count. After MaxConsecutiveFailedAttempts failures in
        // a row the worker is locked out.
        for (var i = 0; i < DesktopWorkerSessionManager.MaxConsecutiveFailedAttempts; i++)
        {
            Assert.False(await sessions.LoginWorkerAsync("ahmed", "0000"));
        }

        // Once the worker is locked out, even the correct PIN is refused by both login and switch,
        // and the switch message mentions the lock.
        Assert.False(await sessions.LoginWorkerAsync("ahmed", "1234"));
        var switched = await sessions.SwitchWorkerAsync("ahmed", "1234");
        Assert.False(switched.Succeeded);
        Assert.Contains("قفل", switched.MessageAr);
        // The store keeps a failure count of 5 and a lockout end between T0 + 5 and T0 + 6
        // minutes, measured on trusted time rather than the machine clock.
        var stored = await station.FindWorkerByUsernameAsync("ahmed");
        Assert.Equal(5, stored!.FailedAttempts);
        Assert.InRange(stored.LockoutUntilUtc!.Value, T0.AddMinutes(5), T0.AddMinutes(6));
    }

    [Fact]
    public async Task Workers_BlockedWhileTimeIsUntrusted()
    {
        (await StartTrackerAsync(T0)).Dispose();
        // A start one day before the saved record is a rollback, so time is untrusted. Login and
        // switch both refuse and no session is created.
        using var tracker = await StartTrackerAsync(T0.AddDays(-1));
        using var station = await StartStationWithWorkersAsync();
        var sessions = new DesktopWorkerSessionManager(station, timeProvider: null, tracker);

        Assert.False(await sessions.LoginWorkerAsync("ahmed", "1234"));
        var switched = await sessions.SwitchWorkerAsync("ahmed", "1234");
        Assert.False(switched.Succeeded);
        Assert.Null(sessions.ActiveSession);
    }

    /// <summary>
    /// Each call opens time.db again, so creating a tracker at a new observed time acts like a
    /// restart of the station.
    /// </summary>
    private async Task<TrustedTimeTracker> StartTrackerAsync(DateTimeOffset observedUtcNow)
    {
        var tracker = new TrustedTimeTracker(Path.Combine(_dir, "time.db"), _keys.TimeDbKey, _keys.TrustedTimeHmacKey);
        await tracker.InitializeAsync(observedUtcNow);
        return tracker;
    }

    private async Task<StationLeaseManager> StartLeaseManagerAsync(TrustedTimeTracker tracker)
    {
        var manager = new StationLeaseManager(Path.Combine(_dir, "lease.db"), _keys.LeaseDbKey, _keys.LeaseIntegrityHmacKey, tracker, _signingKey.ExportSubjectPublicKeyInfoPem());
        await manager.InitializeAsync();
        return manager;
    }

    /// <summary>
    /// IssuedAtUtc is T0 + (policyVersion − 10) minutes, so a higher version is also issued later:
    /// version 3 at T0 − 7 min, version 4 at T0 − 6 min. Signature and payload stay empty until
    /// SignLease fills them.
    /// </summary>
    private StationLeaseContract Lease(long policyVersion, DateTimeOffset? writingCutoff = null, DateTimeOffset? readCutoff = null) => new(
        Guid.NewGuid(), _stationId, _tenantId, Guid.NewGuid(), WorkerId: null, "S1E1", "Writing", "test-key-1", policyVersion,
        IssuedAtUtc: T0.AddMinutes(policyVersion - 10), SubscriptionEndsAtUtc: T0.AddDays(30), OfflineLeaseExpiresAtUtc: T0.AddDays(1),
        writingCutoff ?? T0.AddDays(1), readCutoff ?? T0.AddDays(3), MaxCashPerOrderMinor: 5_000, MaxCashWindowMinor: 8_000,
        ConsumedCashWindowMinor: 0, AllocatedStockQuantity: 0m, AllowedActions: ["DOC.REPRINT", "POS.SALE"],
        Signature: string.Empty, CanonicalPayload: string.Empty, OperationalStatus: "WritingAllowed", LockReasonAr: string.Empty);

    /// <summary>Signs the canonical V2 payload the way the cloud does, with a test-held private key.</summary>
    private StationLeaseContract SignLease(StationLeaseContract lease)
    {
        // Every field in the payload is read from the lease itself, so the signature matches the
        // contract unless a field is changed afterwards.
        var payload = LeaseAndQuotaRules.BuildCanonicalLeasePayloadV2(
            lease.LeaseId, lease.TenantId, lease.BranchId, lease.StationId, lease.StationEpoch, lease.LeaseKind, lease.KeyId,
            lease.PolicyVersion, lease.IssuedAtUtc, lease.SubscriptionEndsAtUtc, lease.OfflineLeaseExpiresAtUtc, lease.WritingCutoffUtc,
            lease.ReadCutoffUtc, lease.MaxCashPerOrderMinor, lease.MaxCashWindowMinor, lease.AllowedActions, lease.WorkerId,
            lease.OperationalStatus, lease.AllocatedStockQuantity);
        // The private key PEM is exported each time a lease is signed. The manager verifies with
        // the public PEM taken from this same key.
        var signature = LeaseAndQuotaRules.SignLeasePayload(payload, _signingKey.ExportPkcs8PrivateKeyPem());
        return lease with { Signature = signature, CanonicalPayload = payload };
    }

    /// <summary>Workers reach the station store only through a verified snapshot.</summary>
    private async Task<EncryptedLocalStationStore> StartStationWithWorkersAsync()
    {
        // The store is initialized before the snapshot is applied, and workers exist in the store
        // only after that step.
        var station = new EncryptedLocalStationStore(Path.Combine(_dir, "station.db"), _keys.StationDbKey);
        await station.InitializeAsync();
        var branchId = Guid.NewGuid();
        // PINs are hashed with Argon2id at minimal cost (64 KiB, one pass, one lane) so hashing
        // stays quick.
        SnapshotWorkerDto Worker(string name, string pin) => new(Guid.NewGuid(), name, name, "CASHIER", ["POS.SALE"],
            Argon2idCryptoEngine.HashSecret(pin, memoryKiB: 64, iterations: 1, parallelism: 1));
        var snapshot = new StationSnapshotDto(
            Guid.NewGuid(), _stationId, _tenantId, branchId, "S1E1", 1, T0, string.Empty,
            new BranchProfileDto(branchId, _tenantId, "MAIN-01", "الفرع الرئيسي", "0100", "القاهرة", "300", "EGP", 2, "Africa/Cairo"),
            [Worker("ahmed", "1234"), Worker("sara", "5678")], [], [], [],
            new SnapshotOperationalLimitsDto("S1E1", 24, 500, 1_000_000, T0));
        // The checksum covers only these content fields, in this order, serialized with camelCase
        // web defaults. The snapshot id, version, time and the checksum itself are left out.
        var canonicalJson = JsonSerializer.Serialize(new
        {
            snapshot.StationId, snapshot.TenantId, snapshot.BranchId, snapshot.StationEpoch, snapshot.BranchProfile,
            snapshot.AuthorizedWorkers, snapshot.CatalogDevices, snapshot.CatalogParts, snapshot.DocumentTemplates, snapshot.OperationalLimits,
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The snapshot is applied with the checksum computed above, so its stored value matches
        // the content.
        await station.ApplySnapshotAsync(snapshot with { ChecksumSha256 = StationRules.CalculateSha256Checksum(canonicalJson) });
        return station;
    }

    private async Task ExecuteSqlAsync(string fileName, byte[] key, Func<SqliteConnection, Task> edit)
    {
        // With pooling off, the file is released as soon as the edit finishes, before the next
        // component opens it.
        await using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_dir, fileName), Pooling = false }.ToString());
        await conn.OpenAsync();
        await using (var keyCmd = conn.CreateCommand())
        {
            // Supplies the raw key bytes as an x'…' blob with cipher compatibility 4 before the
            // callback runs any SQL.
            keyCmd.CommandText = $"PRAGMA key = \"x'{Convert.ToHexString(key)}'\"; PRAGMA cipher_compatibility = 4;";
            await keyCmd.ExecuteNonQueryAsync();
        }

        // The callback runs on the keyed connection, and the connection is closed when this method
        // returns.
        await edit(conn);
    }
}
