/*
 * Immutable record for one tenant audit log entry; unlike security events, its tenant id is
 * required.
 */
namespace Dratelin.Contracts.Audit;

/// <summary>
/// Being a record, equality compares every field, including the summary JSON text.
/// </summary>
public sealed record TenantAuditLogItemContract(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    Guid? OperationId,
    string EventType,
    string EventLabelAr,
    string TargetEntityType,
    string TargetEntityId,
    string? ActorRef,
    string SourceChannel,
    string RedactedSummaryJson,
    string? TraceId,
    DateTimeOffset OccurredAtUtc);
