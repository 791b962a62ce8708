using System;

namespace Dratelin.Contracts.Identity;

/// <summary>
/// Positional record, so value equality compares every member, the BearerToken string included.
/// </summary>
public sealed record IssueStationSessionResponseContract(
    Guid StationAuthSessionId,
    Guid TenantId,
    Guid BranchId,
    Guid StationId,
    Guid WorkerUserId,
    string BearerToken,
    long PolicyVersion,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// TenantId and BranchId are nullable, so a request may leave either scope unset, while TargetKind
/// and ReasonCode are plain strings.
/// </summary>
public sealed record PolicyRevocationRequestContract(
    Guid OperationId,
    string TargetKind,
    Guid TargetId,
    Guid? TenantId,
    Guid? BranchId,
    string ReasonCode);

/// <summary>
/// Repeats the request's target and scope fields and adds a NewPolicyVersion.
/// </summary>
public sealed record PolicyRevocationContract(
    Guid RevocationId,
    string TargetKind,
    Guid TargetId,
    Guid? TenantId,
    Guid? BranchId,
    long NewPolicyVersion,
    string ReasonCode,
    DateTimeOffset EffectiveAtUtc);

/// <summary>
/// DenialReasonCode and LatestRevocationEffectiveAtUtc are nullable, so either may be absent.
/// </summary>
public sealed record PolicyStateEvaluationContract(
    bool IsAllowed,
    long CurrentPolicyVersion,
    DateTimeOffset? LatestRevocationEffectiveAtUtc,
    string? DenialReasonCode);
