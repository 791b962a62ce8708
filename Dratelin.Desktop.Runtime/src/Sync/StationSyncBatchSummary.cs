namespace Dratelin.Desktop.Runtime.Sync;

/// <summary>
/// Counts of one upload batch by server outcome. TotalOperations is the number of results the
/// server returned, so an outcome outside the four named ones counts there and nowhere else.
/// </summary>
public sealed record StationSyncBatchSummary(
    int TotalOperations,
    int AcceptedCount,
    int NeedsReviewCount,
    int BlockedByParentReviewCount,
    int RejectedCount)
{
    /// <summary>What the bridge's sync-now reply reports as processed.</summary>
    public int TotalProcessed => TotalOperations;
}
