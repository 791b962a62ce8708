// TEMPORARY skeleton so the project compiles while the real type is written; deleted by its issue.
namespace Dratelin.Desktop.Runtime.Sync;
public sealed record StationSyncBatchSummary(int TotalOperations, int AcceptedCount, int NeedsReviewCount, int BlockedByParentReviewCount, int RejectedCount)
{
    public int TotalProcessed => TotalOperations;
}
