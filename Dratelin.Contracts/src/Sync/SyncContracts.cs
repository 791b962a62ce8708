/*
 * Defines the payloads of a station sync upload: a batch of local operations tagged with station,
 * branch, lease and epoch, and a reply listing result items keyed by operation id.
 */
using Dratelin.Contracts.Desktop;

namespace Dratelin.Contracts.Sync;

public sealed record StationSyncUploadBatchRequestContract(
    Guid StationId,
    Guid BranchId,
    Guid LeaseId,
    string StationEpoch,
    IReadOnlyList<DesktopLocalOperationContract> Operations);

/// <summary>
/// ConflictId defaults to null, so callers that omit it produce an item with no conflict reference.
/// </summary>
public sealed record StationSyncOperationResultItemContract(
    Guid OperationId,
    string OutcomeStatus,
    string ResultRef,
    string ResponseSnapshotJson,
    string MessageAr,
    Guid? ConflictId = null);

public sealed record StationSyncUploadBatchResultContract(
    Guid StationId,
    Guid BranchId,
    DateTimeOffset BatchProcessedAtUtc,
    IReadOnlyList<StationSyncOperationResultItemContract> Results);
