/*
 * Keeps one active worker session and its unsaved draft for a desktop station, and handles
 * PIN-based login and worker switching. Each login or switch resolves the worker, checks clock
 * trust, any active lockout and the Argon2id PIN hash, then updates a failed-attempt counter.
 * Failed attempts are stored in the encrypted station store when there is one, or else in a
 * case-insensitive in-memory map. A switch saves the outgoing worker's draft and loads the
 * incoming worker's draft. It then checks that the sync queue count did not change during the
 * switch. All session and draft fields are read and written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dratelin.Contracts.Desktop;
using Dratelin.Desktop.Runtime.Snapshot;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Time;

namespace Dratelin.Desktop.Runtime.Workers;

public sealed class DesktopWorkerSessionManager
{
    private readonly StationSnapshotStore? _snapshotStore;
    private readonly SqlCipherSpikeWorkspaceStore _workspaceStore;
    private readonly EncryptedLocalStationStore? _stationStore;
    private readonly TimeProvider _timeProvider;
    private readonly TrustedTimeTracker? _timeTracker;

    /// <summary>
    /// Session and draft change together under _lock, so a reader never sees a new worker paired
    /// with the previous worker's draft.
    /// </summary>
    private DesktopWorkerSessionContract? _activeSession;
    private string? _activeDraftJson;
    private readonly object _lock = new();

    public const int MaxConsecutiveFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Keyed by username, ignoring case, so "Bob" and "bob" share one counter. Used only when there
    /// is no station store, and lost when the process ends.
    /// </summary>
    private readonly Dictionary<string, (int Fails, DateTimeOffset? Lockout)> _memoryLockouts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Snapshot mode: workers come from the snapshot store, the queue count comes from the
    /// workspace store, and lockouts live in memory only.
    /// </summary>
    public DesktopWorkerSessionManager(
        StationSnapshotStore snapshotStore,
        SqlCipherSpikeWorkspaceStore workspaceStore,
        TimeProvider? timeProvider = null,
        TrustedTimeTracker? timeTracker = null)
    {
        _snapshotStore = snapshotStore ?? throw new ArgumentNullException(nameof(snapshotStore));
        _workspaceStore = workspaceStore ?? throw new ArgumentNullException(nameof(workspaceStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timeTracker = timeTracker;
    }

    /// <summary>
    /// Station mode: one encrypted store supplies workers, lockouts, drafts and the queue count, so
    /// lockouts persist across restarts.
    /// </summary>
    public DesktopWorkerSessionManager(
        EncryptedLocalStationStore stationStore,
        TimeProvider? timeProvider = null,
        TrustedTimeTracker? timeTracker = null)
    {
        _stationStore = stationStore ?? throw new ArgumentNullException(nameof(stationStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timeTracker = timeTracker;
    }

    public DesktopWorkerSessionContract? ActiveSession
    {
        get
        {
            lock (_lock)
            {
                return _activeSession;
            }
        }
    }

    public string? ActiveDraftJson
    {
        get
        {
            lock (_lock)
            {
                return _activeDraftJson;
            }
        }
    }

    public void SaveActiveDraft(string? draftJson)
    {
        lock (_lock)
        {
            _activeDraftJson = draftJson;
        }
    }

    public void ClearActiveDraft()
    {
        lock (_lock)
        {
            _activeDraftJson = null;
        }
    }

    /// <summary>
    /// Returns only true or false, with no reason given. On success it replaces any current session
    /// and drops the unsaved draft without saving it, unlike SwitchWorkerAsync.
    /// </summary>
    public async Task<bool> LoginWorkerAsync(string? username, string? pin = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return false;
        }

        // A tracker that reports untrusted time blocks all logins, because lockout expiry depends
        // on the clock. With no tracker, the system clock is used as is.
        if (_timeTracker is { IsTimeTrusted: false })
        {
            return false;
        }

        var (worker, fails, lockout) = await ResolveWorkerAsync(username, ct).ConfigureAwait(false);
        if (worker is null)
        {
            return false;
        }

        var nowUtc = _timeTracker?.GetTrustedUtcNow() ?? _timeProvider.GetUtcNow();
        // An unknown user fails before this check, so only known workers can be locked out.
        if (lockout.HasValue && lockout.Value > nowUtc)
        {
            return false;
        }

        // A missing PIN or hash counts as a wrong PIN and adds to the counter.
        if (!VerifyWorkerPin(pin, worker.StationPinHash))
        {
            await RecordFailedAttemptAsync(worker.UserId, username, fails + 1, nowUtc, ct).ConfigureAwait(false);
            return false;
        }

        // On success the count and lockout go back to zero, or the memory entry is removed.
        await ResetFailedAttemptsAsync(worker.UserId, username, ct).ConfigureAwait(false);

        lock (_lock)
        {
            _activeDraftJson = null;
            _activeSession = new DesktopWorkerSessionContract(
                IsLoggedIn: true,
                UserId: worker.UserId,
                DisplayName: worker.DisplayName,
                Username: worker.Username,
                RoleCode: worker.RoleCode,
                Permissions: worker.Permissions);
        }
        return true;
    }

    /// <summary>
    /// Every failure returns the current session and queue count unchanged. Success throws instead
    /// if the queue count changed between the two reads.
    /// </summary>
    public async Task<DesktopWorkerSwitchResultContract> SwitchWorkerAsync(string? targetUsername, string? pin = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(targetUsername))
        {
            var sessionBlank = ActiveSession;
            var queueBlank = await GetQueueCountAsync(ct).ConfigureAwait(false);
            return new DesktopWorkerSwitchResultContract(false, "اسم المستخدم المطلوب غير محدد.", sessionBlank, queueBlank);
        }

        if (_timeTracker is { IsTimeTrusted: false })
        {
            var sessionUntrusted = ActiveSession;
            var queueUntrusted = await GetQueueCountAsync(ct).ConfigureAwait(false);
            return new DesktopWorkerSwitchResultContract(false, "ساعة النظام غير موثوقة؛ تم حظر فتح القفل محلياً.", sessionUntrusted, queueUntrusted);
        }

        var (worker, fails, lockout) = await ResolveWorkerAsync(targetUsername, ct).ConfigureAwait(false);
        if (worker is null)
        {
            var s = ActiveSession;
            var queueCountWorker = await GetQueueCountAsync(ct).ConfigureAwait(false);
            return new DesktopWorkerSwitchResultContract(false, "المستخدم المطلوب غير مصرح له في هذه المحطة.", s, queueCountWorker);
        }

        var nowUtc = _timeTracker?.GetTrustedUtcNow() ?? _timeProvider.GetUtcNow();
        if (lockout.HasValue && lockout.Value > nowUtc)
        {
            // Truncated to whole seconds. For example, 90.7 seconds left is reported as 90.
            var lockoutRemaining = (int)(lockout.Value - nowUtc).TotalSeconds;
            var msg = $"تم قفل تسجيل دخول المستخدم مؤقتاً بعد 5 محاولات خاطئة. يرجى الانتظار {lockoutRemaining} ثانية.";
            var sessionLocked = ActiveSession;
            var queueCountLocked = await GetQueueCountAsync(ct).ConfigureAwait(false);
            return new DesktopWorkerSwitchResultContract(false, msg, sessionLocked, queueCountLocked);
        }

        if (!VerifyWorkerPin(pin, worker.StationPinHash))
        {
            await RecordFailedAttemptAsync(worker.UserId, targetUsername, fails + 1, nowUtc, ct).ConfigureAwait(false);
            // With 3 stored fails, a wrong PIN stores 4 and reports 1 attempt left. With 4 stored,
            // it stores 5, reports 0 and sets a five-minute lockout.
            var remainingAttempts = Math.Max(0, MaxConsecutiveFailedAttempts - (fails + 1));
            var msg = remainingAttempts > 0
                ? $"رمز PIN غير صحيح. المحاولات المتبقية: {remainingAttempts} قبل القفل المؤقت."
                : $"تم تجاوز الحد الأقصى للمحاولات الخاطئة ({MaxConsecutiveFailedAttempts} محاولات). تم قفل الحساب محلياً لمدة 5 دقائق.";
            var sessionWrongPin = ActiveSession;
            var queueCountWrongPin = await GetQueueCountAsync(ct).ConfigureAwait(false);
            return new DesktopWorkerSwitchResultContract(false, msg, sessionWrongPin, queueCountWrongPin);
        }

        await ResetFailedAttemptsAsync(worker.UserId, targetUsername, ct).ConfigureAwait(false);

        // Read before any draft work, so that queueAfter can confirm the save and the load left
        // the queue alone.
        var queueBefore = await GetQueueCountAsync(ct).ConfigureAwait(false);
        string? targetDraft = null;
        Task? pendingDraftSave = null;

        lock (_lock)
        {
            var previousWorker = _activeSession;
            var draftToSave = _activeDraftJson;
            // A draft is saved only in station mode, when the outgoing session has a user id and a
            // non-blank draft. In snapshot mode the outgoing draft is discarded.
            if (previousWorker is not null && previousWorker.UserId.HasValue && _stationStore != null && !string.IsNullOrWhiteSpace(draftToSave))
            {
                // Started here and awaited after the lock, because await cannot appear inside a lock statement.
                pendingDraftSave = _stationStore.SaveDraftAsync(
                    Guid.Empty,
                    Guid.Empty,
                    previousWorker.UserId.Value,
                    "REPAIR_INTAKE",
                    draftToSave,
                    ct);
            }

            // Cleared inside the lock so the incoming worker never sees the previous draft, even
            // before their own draft loads.
            _activeDraftJson = null;
            _activeSession = new DesktopWorkerSessionContract(
                IsLoggedIn: true,
                UserId: worker.UserId,
                DisplayName: worker.DisplayName,
                Username: worker.Username,
                RoleCode: worker.RoleCode,
                Permissions: worker.Permissions);
        }

        // If this save throws, the session has already switched to the new worker but their draft
        // is not loaded.
        if (pendingDraftSave != null)
        {
            await pendingDraftSave.ConfigureAwait(false);
        }

        // The loaded draft, possibly null, replaces the cleared one. Snapshot mode leaves the
        // draft empty.
        if (_stationStore != null)
        {
            targetDraft = await _stationStore.LoadDraftAsync(
                Guid.Empty,
                Guid.Empty,
                worker.UserId,
                "REPAIR_INTAKE",
                ct).ConfigureAwait(false);
            lock (_lock)
            {
                _activeDraftJson = targetDraft;
            }
        }

        // Any change to the count in this window throws, including a change made by another writer
        // running at the same time. The new session stays in place.
        var queueAfter = await GetQueueCountAsync(ct).ConfigureAwait(false);
        if (queueAfter != queueBefore)
        {
            throw new InvalidOperationException("CRITICAL: Local sync queue count mismatch during worker switch.");
        }

        return new DesktopWorkerSwitchResultContract(true, "تم تبديل العامل وعزل المسودة مع الحفاظ الكامل على طابور المزامنة.", ActiveSession, queueAfter);
    }

    /// <summary>
    /// Drops the session and the draft without saving anything.
    /// </summary>
    public void Logout()
    {
        lock (_lock)
        {
            _activeDraftJson = null;
            _activeSession = null;
        }
    }

    /// <summary>
    /// Blank input on either side fails before the hash check, so an empty PIN can never match.
    /// </summary>
    private static bool VerifyWorkerPin(string? rawPin, string? formattedHash)
    {
        if (string.IsNullOrWhiteSpace(formattedHash) || string.IsNullOrWhiteSpace(rawPin))
        {
            return false;
        }

        return Dratelin.Rules.Security.Argon2idCryptoEngine.TryVerifyFormattedHash(rawPin, formattedHash, out _);
    }

    /// <summary>
    /// Shared shape for workers from either store, so that the login paths do not depend on which
    /// store is in use.
    /// </summary>
    private sealed record WorkerLookupDto(
        Guid UserId,
        string DisplayName,
        string Username,
        string RoleCode,
        IReadOnlyList<string> Permissions,
        string StationPinHash);

    /// <summary>
    /// The station store takes priority. An unknown user returns zero fails and no lockout, and
    /// callers treat a null worker as a failure.
    /// </summary>
    private async Task<(WorkerLookupDto? Worker, int FailedAttempts, DateTimeOffset? LockoutUntilUtc)> ResolveWorkerAsync(string username, CancellationToken ct)
    {
        if (_stationStore != null)
        {
            var local = await _stationStore.FindWorkerByUsernameAsync(username, ct).ConfigureAwait(false);
            if (local is null)
            {
                return (null, 0, null);
            }
            return (
                new WorkerLookupDto(local.UserId, local.DisplayName, local.Username, local.RoleCode, local.Permissions, local.StationPinHash),
                local.FailedAttempts,
                local.LockoutUntilUtc);
        }

        if (_snapshotStore != null)
        {
            var record = await _snapshotStore.FindWorkerByUsernameAsync(username, ct).ConfigureAwait(false);
            if (record is null)
            {
                return (null, 0, null);
            }
            // A missing entry gives a default tuple of 0 fails and a null lockout, so a worker
            // seen for the first time starts clean.
            lock (_lock)
            {
                _memoryLockouts.TryGetValue(username, out var memState);
                return (
                    new WorkerLookupDto(record.UserId, record.DisplayName, record.Username, record.RoleCode, record.Permissions, record.StationPinHash),
                    memState.Fails,
                    memState.Lockout);
            }
        }
        return (null, 0, null);
    }

    /// <summary>
    /// fails is the new total. Counts at or above the limit set a lockout of nowUtc plus five
    /// minutes. The count is not reset when a lockout expires, so while the stored count is still
    /// at or above 5, one more wrong PIN locks the worker again.
    /// </summary>
    private async Task RecordFailedAttemptAsync(Guid userId, string username, int fails, DateTimeOffset nowUtc, CancellationToken ct)
    {
        DateTimeOffset? lockout = null;
        if (fails >= MaxConsecutiveFailedAttempts)
        {
            lockout = nowUtc.Add(LockoutDuration);
        }

        // Without a station store, the count goes to the memory map even in snapshot mode.
        if (_stationStore != null)
        {
            await _stationStore.UpdateWorkerFailedAttemptsAsync(userId, fails, lockout, ct).ConfigureAwait(false);
        }
        else
        {
            lock (_lock)
            {
                _memoryLockouts[username] = (fails, lockout);
            }
        }
    }

    private async Task ResetFailedAttemptsAsync(Guid userId, string username, CancellationToken ct)
    {
        if (_stationStore != null)
        {
            await _stationStore.UpdateWorkerFailedAttemptsAsync(userId, 0, null, ct).ConfigureAwait(false);
        }
        else
        {
            lock (_lock)
            {
                _memoryLockouts.Remove(username);
            }
        }
    }

    /// <summary>
    /// The station store takes priority over the workspace store. With neither store it reports 0,
    /// so the switch's queue check then compares 0 with 0.
    /// </summary>
    private async Task<int> GetQueueCountAsync(CancellationToken ct)
    {
        if (_stationStore != null)
        {
            return await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false);
        }
        if (_workspaceStore != null)
        {
            var (_, count, _, _) = await _workspaceStore.GetCountsAndMetaAsync(ct).ConfigureAwait(false);
            return count;
        }
        return 0;
    }
}
