using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Storage;

namespace Dratelin.Desktop.Runtime.Sync;

/// <summary>
/// Uploads the pending queue and pulls the change feed on a timer while the station holds a lease,
/// using that lease's tenant, branch, station, lease id and epoch. A failed cycle (the cloud
/// unreachable, a refused request) is reported in <see cref="CurrentState"/> and retried on the
/// next tick; it never ends the loop.
/// </summary>
public sealed class DesktopBackgroundSyncCoordinator : IDisposable
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(1);

    private readonly StationSyncClient _syncClient;
    private readonly EncryptedLocalStationStore _stationStore;
    private readonly StationLeaseManager _leaseManager;
    /// <summary>
    /// One cycle at a time: a manual trigger waits for a running timer cycle instead of sending the
    /// same queue twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    /// <summary>The server's scope version from the last pull, sent back on the next one.</summary>
    private long _scopeVersion;
    private volatile DesktopSyncStateSnapshot _state = new(false, false, 0, "المزامنة الخلفية متوقفة.");

    public DesktopBackgroundSyncCoordinator(StationSyncClient syncClient, EncryptedLocalStationStore stationStore, StationLeaseManager leaseManager)
    {
        _syncClient = syncClient ?? throw new ArgumentNullException(nameof(syncClient));
        _stationStore = stationStore ?? throw new ArgumentNullException(nameof(stationStore));
        _leaseManager = leaseManager ?? throw new ArgumentNullException(nameof(leaseManager));
    }

    public DesktopSyncStateSnapshot CurrentState => _state;

    /// <summary>
    /// Raised on the thread that ran the cycle, often a pool thread; UI subscribers marshal it.
    /// </summary>
    public event Action<DesktopSyncStateSnapshot>? StateChanged;

    /// <summary>
    /// Starts the periodic loop on the thread pool and returns at once; the first cycle runs
    /// immediately. A second call while running does nothing.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (_loopTask is not null)
        {
            return Task.CompletedTask;
        }

        _loopCts = new CancellationTokenSource();
        Publish(_state with { IsRunning = true, StatusMessageAr = "بدأت المزامنة الخلفية." });
        var token = _loopCts.Token;
        _loopTask = Task.Run(() => RunLoopAsync(token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_loopTask is null || _loopCts is null)
        {
            return;
        }

        _loopCts.Cancel();
        try
        {
            await _loopTask.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _loopCts = null;
        _loopTask = null;
        Publish(_state with { IsRunning = false, StatusMessageAr = "المزامنة الخلفية متوقفة." });
    }

    /// <summary>
    /// Runs one cycle now. Returns the upload summary, or null when there is no lease or the
    /// upload failed; the reason is in <see cref="CurrentState"/>.
    /// </summary>
    public Task<StationSyncBatchSummary?> TriggerSyncNowAsync(CancellationToken ct)
    {
        return RunCycleAsync(ct);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(SyncInterval);
        try
        {
            do
            {
                await RunCycleAsync(ct).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task<StationSyncBatchSummary?> RunCycleAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        StationSyncBatchSummary? summary = null;
        try
        {
            var lease = _leaseManager.ActiveLease;
            if (lease is null)
            {
                var waiting = await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false);
                Publish(_state with { LastSyncSucceeded = false, PendingCount = waiting, StatusMessageAr = "لا يوجد تفويض نشط للمحطة؛ المزامنة بانتظار الإقران والتفويض." });
                return null;
            }

            summary = await _syncClient.UploadPendingOperationsAsync(
                lease.TenantId, lease.BranchId, lease.StationId, lease.LeaseId, lease.StationEpoch, ct).ConfigureAwait(false);

            var lastSequence = await _stationStore.GetLastPulledSequenceAsync(ct).ConfigureAwait(false);
            var feed = await _syncClient.PullChangeFeedAsync(
                lease.TenantId, lease.BranchId, lease.StationId, lastSequence, _scopeVersion, cancellationToken: ct).ConfigureAwait(false);
            _scopeVersion = feed.ScopeVersion;
            var pending = await _stationStore.GetQueueCountAsync(ct).ConfigureAwait(false);
            if (feed.RequiresFullSnapshot)
            {
                // Entries are not applied over a scope the server says is stale; the cursor stays
                // where it is until a full snapshot is loaded.
                Publish(_state with { LastSyncSucceeded = false, PendingCount = pending, StatusMessageAr = feed.MessageAr ?? "يلزم تحميل لقطة كاملة جديدة للمحطة قبل متابعة المزامنة." });
                return summary;
            }

            if (feed.Entries.Count > 0)
            {
                await _stationStore.ApplyChangeFeedEntriesAsync(feed.Entries, ct).ConfigureAwait(false);
                await _stationStore.SaveLastPulledSequenceAsync(feed.Entries.Max(e => e.SequenceNumber), ct).ConfigureAwait(false);
            }

            Publish(_state with
            {
                LastSyncSucceeded = true,
                PendingCount = pending,
                StatusMessageAr = $"تمت المزامنة: أُرسلت {summary.TotalOperations} عملية وطُبّق {feed.Entries.Count} تغيير من السحابة."
            });
            return summary;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // HttpRequestException (unreachable, refused token), a client timeout or a store error:
            // reported and retried on the next cycle.
            Publish(_state with { LastSyncSucceeded = false, StatusMessageAr = "تعذرت المزامنة مع الخادم السحابي؛ العمليات محفوظة محلياً وستُعاد المحاولة تلقائياً." });
            return summary;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Publish(DesktopSyncStateSnapshot state)
    {
        _state = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Cancels the loop without waiting for it. Token sources are never disposed here (they hold no
    /// timer), so a cycle still unwinding never touches a disposed source.
    /// </summary>
    public void Dispose()
    {
        _loopCts?.Cancel();
    }
}
