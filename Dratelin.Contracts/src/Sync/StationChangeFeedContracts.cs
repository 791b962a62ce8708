/*
 * Immutable positional records for change-feed pull requests, their results and sync conflict
 * reports; they hold data only, with no validation.
 */
namespace Dratelin.Contracts.Sync;

public sealed record StationChangeFeedPullRequestContract(
    Guid StationId,
    Guid BranchId,
    long LastSequenceNumber,
    long ScopeVersion,
    string? SnapshotToken = null);

public sealed record StationChangeFeedEntryContract(
    long SequenceNumber,
    string EntityType,
    Guid EntityId,
    string Action,
    string PayloadJson,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Record equality compares Entries by reference, so two results whose entry lists are equal but
/// are separate instances are not equal.
/// </summary>
public sealed record StationChangeFeedPullResultContract(
    bool RequiresFullSnapshot,
    long LatestSequenceNumber,
    long ScopeVersion,
    IReadOnlyList<StationChangeFeedEntryContract> Entries,
    string? MessageAr = null);

/// <summary>
/// The three resolution fields default to null when omitted.
/// </summary>
public sealed record StationSyncConflictContract(
    Guid ConflictId,
    Guid StationId,
    Guid BranchId,
    Guid OperationId,
    string OperationType,
    string ConflictType,
    string Status,
    string ServerStateJson,
    string StationProposalJson,
    string ReasonAr,
    DateTimeOffset DetectedAtUtc,
    DateTimeOffset? ResolvedAtUtc = null,
    string? ResolvedByUserName = null,
    string? ResolutionNotesAr = null);
