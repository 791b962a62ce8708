namespace Dratelin.Desktop.Runtime.Sync;

/// <summary>
/// What the host shows about background sync; PendingCount is the local queue still waiting to be
/// sent, and StatusMessageAr is the text for the status strip.
/// </summary>
public sealed record DesktopSyncStateSnapshot(bool IsRunning, bool LastSyncSucceeded, int PendingCount, string StatusMessageAr);
