/*
 * Tests the rules that decide whether a station may keep working offline: lease cutoffs and
 * status, action allow-lists, cash limits, the canonical lease payload, the signed trusted-time
 * chain, offline write cutoffs, voucher numbering, the dependency cascade over sync outcomes and
 * the shape checks on stored Argon2id hashes. Most tests call the rule types directly with
 * instants anchored at Day0 or TenOClock and compare whole tuples, so one assertion covers several
 * outputs. The trusted-time tests all start from the same genesis state, built from a fixed key,
 * boot id and tick count.
 */
using Dratelin.Rules;
using Dratelin.Rules.Security;
using Dratelin.Rules.Sync;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class LeaseTimeSyncTests
{
    private static readonly DateTimeOffset Day0 = new(2026, 5, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each row places the evaluated instant relative to the day-5 write cutoff. One hour before it
    /// writing is allowed, exactly at it the lease drops to read-only grace, and 48 hours after it,
    /// at the read cutoff, the lease is locked. Revocation locks even before the cutoff, and the
    /// last row is both revoked and untrusted, so untrusted time outranks revocation.
    /// </summary>
    [Theory]
    [InlineData(-1, false, true, LeaseOperationalStatus.WritingAllowed)]
    [InlineData(0, false, true, LeaseOperationalStatus.ReadOnlyGrace)]
    [InlineData(48, false, true, LeaseOperationalStatus.ExpiredLocked)]
    [InlineData(-1, true, true, LeaseOperationalStatus.SecurityRevokedLocked)]
    [InlineData(-1, true, false, LeaseOperationalStatus.ClockUntrusted)]
    public void LeaseStatusComesFromTrustedTimeRevocationAndTheTwoCutoffs(int hoursFromWriteCutoff, bool revoked, bool timeTrusted, LeaseOperationalStatus expected)
    {
        // Subscription day 30, lease day 7, revoked on day 5: writing stops on day 5 and reading 48 hours later.
        var writeCutoff = LeaseAndQuotaRules.CalculateWritingCutoff(Day0.AddDays(30), Day0.AddDays(7), Day0.AddDays(5));
        var readCutoff = LeaseAndQuotaRules.CalculateReadCutoff(writeCutoff);
        Assert.Equal((Day0.AddDays(5), Day0.AddDays(7)), (writeCutoff, readCutoff));

        var status = LeaseAndQuotaRules.EvaluateLeaseOperationalStatus(writeCutoff.AddHours(hoursFromWriteCutoff), writeCutoff, readCutoff, revoked, false, timeTrusted);

        Assert.Equal(expected, status);
        // No row expects Active, so this asserts that each status produced here comes with a
        // non-null lock reason.
        Assert.Equal(expected == LeaseOperationalStatus.Active, LeaseAndQuotaRules.GetLocalizedLockReason(status) is null);
    }

    /// <summary>
    /// A given allow-list is split on commas, and its entries match after trimming and ignoring
    /// case, as the " inv.read " row shows. A null list adds no restriction. ReadEligibleOnly
    /// admits a reprint but not a create, Locked admits a read-only action neither, and a blank
    /// action is refused even while writing is allowed.
    /// </summary>
    [Theory]
    [InlineData(LeaseOperationalStatus.Active, "rep.create", null, true)]
    [InlineData(LeaseOperationalStatus.ReadEligibleOnly, " doc.reprint ", null, true)]
    [InlineData(LeaseOperationalStatus.ReadEligibleOnly, "REP.CREATE", null, false)]
    [InlineData(LeaseOperationalStatus.WritingAllowed, "REP.CREATE", "doc.read,inv.read", false)]
    [InlineData(LeaseOperationalStatus.WritingAllowed, "INV.READ", "doc.read, inv.read ", true)]
    [InlineData(LeaseOperationalStatus.Locked, "DOC.READ", null, false)]
    [InlineData(LeaseOperationalStatus.WritingAllowed, " ", null, false)]
    public void ActionsNarrowToTheSignedListAndToReadsDuringGrace(LeaseOperationalStatus status, string action, string? allowed, bool expected)
    {
        Assert.Equal(expected, LeaseAndQuotaRules.CanPerformAction(status, action, allowed?.Split(',')));
    }

    /// <summary>
    /// Amounts are minor units, and a failure reports its figure in major units with two decimals:
    /// 60000 shows as 600.00, and 30000 + 80000 = 110000 shows as 1100.00. A window total equal to
    /// the limit (30000 + 70000 = 100000) still passes, and a pass leaves the message null.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 50000, 100000, true, null)]
    [InlineData(60000, 0, 50000, 0, false, "600.00")]
    [InlineData(30000, 80000, 50000, 100000, false, "1100.00")]
    [InlineData(30000, 70000, 50000, 100000, true, null)]
    public void CashLimitsCapEachOrderAndTheStationWindow(long amount, long consumed, long perOrder, long window, bool ok, string? shownAmount)
    {
        Assert.Equal(ok, LeaseAndQuotaRules.ValidateCashLimits(amount, consumed, perOrder, window, out var message));
        if (shownAmount is null)
        {
            Assert.Null(message);
        }
        else
        {
            Assert.Contains(shownAmount, message);
        }
    }

    /// <summary>
    /// The inputs are deliberately messy: padded and mixed-case text, an instant at +03:00 and a
    /// duplicated action. The status defaults to a single space.
    /// </summary>
    internal static string SampleLeasePayload(string status = " ") => LeaseAndQuotaRules.BuildCanonicalLeasePayloadV2(
        Guid.Parse("11111111-1111-1111-1111-111111111111"), Guid.Parse("22222222-2222-2222-2222-222222222222"),
        Guid.Parse("33333333-3333-3333-3333-333333333333"), Guid.Parse("44444444-4444-4444-4444-444444444444"),
        " S1E2 ", "OFFLINE", "k1", 7,
        new DateTimeOffset(2026, 5, 1, 11, 0, 0, TimeSpan.FromHours(3)), new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero),
        new DateTimeOffset(2026, 5, 4, 8, 20, 0, TimeSpan.Zero), new DateTimeOffset(2026, 5, 4, 8, 20, 0, TimeSpan.Zero),
        new DateTimeOffset(2026, 5, 6, 8, 20, 0, TimeSpan.Zero), 50000, 200000, [" inv.read", "DOC.READ", "inv.read"],
        null, status, 2.5m);

    [Fact]
    public void CanonicalLeasePayloadNormalisesInstantsActionsAndV2Fields()
    {
        // The expected string shows the normalisation. The S1E2 code is trimmed, and instants are
        // written in UTC with seven fractional digits, so 11:00 at +03:00 becomes 08:00. Actions
        // are trimmed, upper-cased, de-duplicated and sorted. The null argument becomes an empty
        // field, a blank status becomes WritingAllowed, and the decimal gets four places.
        Assert.Equal(
            "11111111-1111-1111-1111-111111111111|22222222-2222-2222-2222-222222222222|33333333-3333-3333-3333-333333333333|44444444-4444-4444-4444-444444444444"
            + "|S1E2|OFFLINE|k1|7|2026-05-01T08:00:00.0000000+00:00|2026-06-01T00:00:00.0000000+00:00|2026-05-04T08:20:00.0000000+00:00"
            + "|2026-05-04T08:20:00.0000000+00:00|2026-05-06T08:20:00.0000000+00:00|72|50000|200000|DOC.READ,INV.READ||WritingAllowed|2.5000",
            SampleLeasePayload());
    }

    private static readonly byte[] HmacKey = Enumerable.Repeat((byte)0x11, 32).ToArray();
    private static readonly Guid Boot = Guid.Parse("55555555-5555-5555-5555-555555555555");
    private static readonly DateTimeOffset TenOClock = new(2026, 5, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Genesis records TenOClock as the last observed time at monotonic tick 1000, and the
    /// observations below are measured against these two values.
    /// </summary>
    private static TrustedTimeState Genesis() => TrustedTimeEvaluator.CreateGenesis(HmacKey, Boot, TenOClock, TenOClock.AddMinutes(-1), 1000);

    [Fact]
    public void TrustedTimeChainAdvancesSignedLinksAndDetectsTampering()
    {
        var genesis = Genesis();
        Assert.Equal((1L, TenOClock, "GENESIS"), (genesis.SequenceNumber, genesis.LastObservedSystemUtc, genesis.PreviousEntryHash));

        // The wall clock and the monotonic counter both move 30 minutes on the same boot, a
        // consistent step that is accepted.
        var step = TrustedTimeEvaluator.AdvanceAndEvaluate(genesis, new(Boot, TenOClock.AddMinutes(30), 1000 + TimeSpan.FromMinutes(30).Ticks), HmacKey);

        Assert.Equal((TrustedTimeStatus.Accepted, TenOClock.AddMinutes(30)), (step.Status, step.EffectiveUtcNow));
        // The new link increments the sequence and points back to the genesis EntryHash.
        // VerifyIntegrity needs that same hash as the expected predecessor.
        Assert.Equal((2L, genesis.EntryHash), (step.NextState!.SequenceNumber, step.NextState.PreviousEntryHash));
        Assert.True(TrustedTimeEvaluator.VerifyIntegrity(step.NextState, HmacKey, genesis.EntryHash));
        Assert.False(TrustedTimeEvaluator.VerifyIntegrity(step.NextState, HmacKey, "OTHER"));

        // A state altered with a with-expression after creation is reported as tampered and yields
        // no next state. An unaltered state checked under a different key gets the same result.
        var edited = TrustedTimeEvaluator.AdvanceAndEvaluate(genesis with { LastObservedSystemUtc = TenOClock.AddHours(-1) }, new(Boot, TenOClock, 1000), HmacKey);
        Assert.Equal(TrustedTimeStatus.TamperedChainDetected, edited.Status);
        Assert.Null(edited.NextState);
        var otherKey = TrustedTimeEvaluator.AdvanceAndEvaluate(genesis, new(Boot, TenOClock, 1000), Enumerable.Repeat((byte)0x22, 32).ToArray());
        Assert.Equal(TrustedTimeStatus.TamperedChainDetected, otherKey.Status);
        // A 31-byte key is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => TrustedTimeEvaluator.CreateGenesis(new byte[31], Boot, TenOClock, TenOClock, 0));
    }

    /// <summary>
    /// The record sits at TenOClock with counter 5000 in session s1, and each row moves the clock
    /// and counter and may switch session.
    /// </summary>
    [Theory]
    [InlineData(-1, 6000, "s1", false)] // wall clock behind the last record
    [InlineData(1, 4000, "s1", false)]  // monotonic counter went back within the session
    [InlineData(1, 4000, "s2", true)]   // a new session restarts the counter
    [InlineData(0, 5000, "s1", true)]   // the same instant is no rollback
    public void LeaseTimeChainRejectsTheWallClockOrSameSessionCounterGoingBack(int minutes, long ticks, string session, bool ok)
    {
        // The session is passed padded, yet the digest matches the "s1" record, so the session is
        // trimmed before hashing.
        var hash = LeaseAndQuotaRules.ComputeTimeChainHash(1, TenOClock, 5000, " s1 ", "GENESIS");
        Assert.Equal("f28fc102b52261639aae8d3307afd3b2331fe5857a77d23a26fe396fca0f4cc2", hash); // SHA-256 of "1|2026-05-01T10:00:00.0000000+00:00|5000|s1|GENESIS"

        var accepted = LeaseAndQuotaRules.ValidateTimeChainTransition(new TrustedTimeRecord(1, TenOClock, 5000, "s1", "GENESIS", hash), TenOClock.AddMinutes(minutes), ticks, session, out var reason);

        Assert.Equal((ok, ok), (accepted, reason is null));
    }

    /// <summary>
    /// A device clock 1 minute behind genesis is trusted, but effective time stays at the last
    /// observation, while 3 minutes behind is a rollback. On the same boot, the counter puts
    /// effective time at +30 minutes, so a device reading of +20 falls 10 minutes short. With a
    /// server time, the device is compared against it: +2 against +5 is a rollback, 1.5 behind is
    /// trusted, and effective time follows the server.
    /// </summary>
    [Theory]
    [InlineData(-3, false, 0, null, TrustedTimeStatus.ClockRollbackDetected, 0)]
    [InlineData(-1, false, 0, null, TrustedTimeStatus.Trusted, 0)]
    [InlineData(20, true, 30, null, TrustedTimeStatus.ClockRollbackDetected, 30)]
    [InlineData(2, false, 0, 5.0, TrustedTimeStatus.ClockRollbackDetected, 5)]
    [InlineData(0, false, 0, 1.5, TrustedTimeStatus.Trusted, 1.5)]
    public void ClockRollbackBeyondTheSkewLocksAgainstLastObservedMonotonicOrServerTime(
        double deviceMinutes, bool sameBoot, int elapsedMinutes, double? serverMinutes, TrustedTimeStatus expected, double effectiveMinutes)
    {
        var observation = new TrustedTimeObservation(
            sameBoot ? Boot : Guid.NewGuid(), TenOClock.AddMinutes(deviceMinutes), 1000 + TimeSpan.FromMinutes(elapsedMinutes).Ticks,
            serverMinutes is null ? null : TenOClock.AddMinutes(serverMinutes.Value));

        var result = TrustedTimeEvaluator.AdvanceAndEvaluate(Genesis(), observation, HmacKey);

        Assert.Equal((expected, TenOClock.AddMinutes(effectiveMinutes)), (result.Status, result.EffectiveUtcNow));
        // A next chain state exists only when the status is Trusted.
        Assert.Equal(expected == TrustedTimeStatus.Trusted, result.NextState is not null);
    }

    /// <summary>
    /// The decision takes the earliest candidate cutoff. The candidates are the +30-day and +20-day
    /// instants, the offline window end at +2820 minutes, the worker grant and any revocation.
    /// Untrusted or tampered time locks writes but still reports the 2820-minute cutoff, and every
    /// row keeps the pending local queue.
    /// </summary>
    [Theory]
    [InlineData(TrustedTimeStatus.TamperedChainDetected, 6000, null, StationWriteLockReason.TamperedTimeChain, 2820)]
    [InlineData(TrustedTimeStatus.ClockRollbackDetected, 6000, null, StationWriteLockReason.UntrustedClockRollback, 2820)]
    [InlineData(TrustedTimeStatus.Trusted, 6000, -1, StationWriteLockReason.RevokedSecurityGrant, -1)]
    [InlineData(TrustedTimeStatus.Trusted, -60, null, StationWriteLockReason.WorkerGrantExpired, -60)]
    [InlineData(TrustedTimeStatus.Trusted, 6000, null, StationWriteLockReason.None, 2820)]
    public void OfflineWritesStopAtTheEarliestCutoffOrOnUntrustedTime(
        TrustedTimeStatus status, int workerGrantMinutes, int? revokedMinutes, StationWriteLockReason reason, int cutoffMinutes)
    {
        var now = TenOClock;
        // Last online an hour ago with a 48-hour window: the offline window ends 47 hours (2820 minutes) from now.
        var policy = new StationLeasePolicySnapshot(now.AddDays(30), now.AddHours(-1), TimeSpan.FromHours(48), now.AddDays(20),
            now.AddMinutes(workerGrantMinutes), revokedMinutes is null ? null : now.AddMinutes(revokedMinutes.Value));

        var decision = OfflineWriteCutoffCalculator.Evaluate(new TrustedTimeEvaluationResult(status, now, null), policy);

        Assert.Equal((reason == StationWriteLockReason.None, reason, now.AddMinutes(cutoffMinutes), true), (decision.CanExecuteNewWrites, decision.LockReason, decision.EffectiveCutoffUtc, decision.PreservesPendingLocalQueue));
        // A 49-hour offline window is refused with ArgumentOutOfRangeException, while the 48-hour
        // one above is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => OfflineWriteCutoffCalculator.Evaluate(new TrustedTimeEvaluationResult(status, now, null), policy with { AllowedOfflineWindow = TimeSpan.FromHours(49) }));
    }

    [Fact]
    public void VoucherSequenceAllocatesWithinTheEpochAndRecoversByAdvancingIt()
    {
        // The arguments 1, 2 and 3 appear as BR1-S2E3 in the number, and 99_999 is the last
        // sequence that can be issued.
        var state = new StationVoucherSequenceState(1, 2, 3, 1, 99_999, 0);

        var (first, afterFirst) = state.AllocateNext();
        var (second, _) = afterFirst.AllocateNext();
        // AllocateNext returns a new state alongside the number, and the original keeps
        // LastIssuedSequence 0. Callers must therefore carry the returned state forward.
        Assert.Equal(("BR1-S2E3-00001", "BR1-S2E3-00002", 0L), (first, second, state.LastIssuedSequence));

        var exhausted = state with { LastIssuedSequence = 99_999 };
        // At 99,999 the next allocation throws, and recovery moves to epoch 4 and restarts at
        // 00001.
        Assert.Equal("RESERVED_VOUCHER_RANGE_EXHAUSTED", Assert.Throws<InvalidOperationException>(() => exhausted.AllocateNext()).Message);
        Assert.Equal("BR1-S2E4-00001", exhausted.AdvanceEpochForRecovery().AllocateNext().CanonicalVoucherNumber);
        Assert.Throws<InvalidOperationException>(() => (state with { BranchNumber = 0 }).AllocateNext());
        Assert.Equal((2, "S1E2"), SyncRules.AdvanceStationEpoch(0, -5));
    }

    /// <summary>
    /// Parsing trims, ignores case, accepts Arabic-Indic digits and surplus leading zeros, and
    /// normalises to BR1-S2E3-00005. A four-digit sequence and branch 0 are refused.
    /// </summary>
    [Theory]
    [InlineData(" br01-s٢e3-000005 ", true, "BR1-S2E3-00005")]
    [InlineData("BR1-S2E3-0005", false, null)]
    [InlineData("BR0-S2E3-00005", false, null)]
    public void VoucherNumbersParseCaseAndNumeralInsensitively(string raw, bool ok, string? normalized)
    {
        Assert.Equal(ok, VoucherNumbering.TryParseStationVoucher(raw, out var voucher));
        Assert.Equal(normalized, ok ? voucher.NormalizedVoucherNumber : null);
    }

    /// <summary>
    /// Parent a needs review, so b, which waits on it directly, and c, which waits through b, both
    /// become BlockedByParentReview. d waits on an accepted parent and stays pending, and f keeps
    /// its accepted outcome. orphan has no outcome and is not added.
    /// </summary>
    [Fact]
    public void FailedParentsBlockPendingDescendantsThroughEveryLevel()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid(), e = Guid.NewGuid(), f = Guid.NewGuid(), orphan = Guid.NewGuid();
        var outcomes = new Dictionary<Guid, SyncOutcome>
        {
            [a] = SyncOutcome.NeedsReview, [b] = SyncOutcome.DependencyPending, [c] = SyncOutcome.DependencyPending,
            [d] = SyncOutcome.DependencyPending, [e] = SyncOutcome.Accepted, [f] = SyncOutcome.Accepted,
        };
        // The grandchild is listed before its parent, so it is only blocked on the second pass.
        var graph = new Dictionary<Guid, IReadOnlyList<Guid>> { [c] = [b], [b] = [a], [d] = [e], [f] = [a], [orphan] = [a] };

        SyncRules.ApplyDependencyCascade(outcomes, graph);

        Assert.Equal(
            new[] { SyncOutcome.NeedsReview, SyncOutcome.BlockedByParentReview, SyncOutcome.BlockedByParentReview, SyncOutcome.DependencyPending, SyncOutcome.Accepted, SyncOutcome.Accepted },
            new[] { a, b, c, d, e, f }.Select(id => outcomes[id]));
        Assert.False(outcomes.ContainsKey(orphan));

        var stored = new Dictionary<Guid, string> { [a] = "rejected", [b] = "dependencypending" };
        // The string overload reads stored names ignoring case and blocks under a rejected parent
        // as well. It writes back the enum name.
        SyncRules.ApplyDependencyCascade(stored, new Dictionary<Guid, IReadOnlyList<Guid>> { [b] = [a] });
        Assert.Equal("BlockedByParentReview", stored[b]);
    }

    /// <summary>
    /// Each value breaks the expected layout in one way: it is empty, has the wrong version prefix,
    /// lacks the hash field, has different or extra cost parameters, has a shorter salt or hash
    /// field, or has a salt that is not Base64.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("v1$argon2id$m=64,t=2,p=2$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=64,t=2,p=2$AQIDBAUGBwgJCgsMDQ4PEA==")]
    [InlineData("v2$argon2id$m=4,t=2,p=1$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=16,t=2,p=3$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=64,t=0,p=2$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=64,t=2,p=2,x=1$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=64,t=2,p=2$AQIDBA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    [InlineData("v2$argon2id$m=64,t=2,p=2$AQIDBAUGBwgJCgsMDQ4PEA==$AQIDBAUGBwgJCgsMDQ4P")]
    [InlineData("v2$argon2id$m=64,t=2,p=2$not-base64$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=")]
    public void StoredArgon2HashesWithAnotherShapeAreRefusedBeforeHashing(string stored)
    {
        Assert.False(Argon2idCryptoEngine.TryVerifyFormattedHash("Dratelin#2026", stored, out var upgrade));
        Assert.False(upgrade);
        // An empty password is refused even against a value in the v2 layout.
        Assert.False(Argon2idCryptoEngine.TryVerifyFormattedHash("", "v2$argon2id$m=64,t=2,p=2$AQIDBAUGBwgJCgsMDQ4PEA==$1cDIQJ/Y1kj8KTuqVSByPIK4IeB26EdStJOqdyl43ss=", out _));
    }
}
