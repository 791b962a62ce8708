namespace Dratelin.Contracts.Operations;

/// <summary>
/// Request to allocate the next number in a branch-scoped document sequence.
/// </summary>
public sealed record AllocateBranchDocumentNumberRequest(
    Guid OperationId,
    string DocumentTypeCode,
    string Prefix,
    string SourceChannel = "Web",
    Guid? StationId = null,
    bool EmitAuditOutboxNotification = false);

/// <summary>
/// Request to update a branch-scoped document sequence prefix.
/// </summary>
public sealed record UpdateBranchDocumentSequencePrefixRequest(
    Guid OperationId,
    long ExpectedVersion,
    string NewPrefix);

/// <summary>
/// Snapshot of a branch document sequence.
/// </summary>
public sealed record BranchDocumentSequenceContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string DocumentTypeCode,
    string Prefix,
    long CurrentValue,
    string LastIssuedDocumentNumber,
    long Version,
    bool IsReplay,
    Guid? OperationId,
    DateTimeOffset UpdatedAtUtc);
