namespace Dratelin.Contracts.Audit;

/// <summary>صف سجل مراجعة المنصة — لا يحوي أسراراً خام (E15).</summary>
public sealed record PlatformAuditLogItemContract(
    Guid Id,
    Guid AdminUserId,
    string AdminUserName,
    string ActionCode,
    string ActionLabelAr,
    Guid? TargetTenantId,
    string? TargetEntityRef,
    string? RedactedDetailsJson,
    string? ClientIpHash,
    DateTimeOffset OccurredAtUtc);
