// TEMPORARY skeleton so the project compiles while the real class is written; deleted by its issue.
using Dratelin.Desktop.Runtime.Lease;
using Dratelin.Desktop.Runtime.Storage;
namespace Dratelin.Desktop.Runtime.Sync;
public sealed record DesktopSyncStateSnapshot(bool IsRunning, bool LastSyncSucceeded, int PendingCount, string StatusMessageAr);
public sealed class DesktopBackgroundSyncCoordinator : IDisposable
{
    public DesktopBackgroundSyncCoordinator(StationSyncClient syncClient, EncryptedLocalStationStore stationStore, StationLeaseManager leaseManager) => throw new NotImplementedException();
    public DesktopSyncStateSnapshot CurrentState => throw new NotImplementedException();
    public event Action<DesktopSyncStateSnapshot>? StateChanged;
    public Task StartAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task StopAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task<StationSyncBatchSummary?> TriggerSyncNowAsync(CancellationToken ct) => throw new NotImplementedException();
    public void Dispose() { StateChanged?.Invoke(null!); }
}
