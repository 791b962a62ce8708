namespace Dratelin.Contracts.Audit;

/// <summary>
/// Security events have no tenant-required discriminator beyond nullable <see cref="TenantId" />.
/// </summary>
public sealed record SecurityAuditEventItemContract(
    Guid Id,
    Guid? TenantId,
    Guid? BranchId,
    Guid? UserId,
    string Realm,
    string EventType,
    string EventLabelAr,
    string Outcome,
    string OutcomeLabelAr,
    string? ReasonCode,
    string? ActorRef,
    string? ClientIpHash,
    string? TraceId,
    string RedactedDetailsJson,
    DateTimeOffset OccurredAtUtc);
