/*
 * Result record for a recovery session: a success flag, accepted, needs-review and rejected counts
 * beside a total, the per-item results and a MessageAr text.
 */
namespace Dratelin.Contracts.Sync;

public sealed record ExecuteRecoverySessionResultContract(
    bool Succeeded,
    Guid SessionId,
    Guid StationId,
    int TotalCount,
    int AcceptedCount,
    int NeedsReviewCount,
    int RejectedCount,
    IReadOnlyList<StationSyncOperationResultItemContract> ItemResults,
    string MessageAr);
