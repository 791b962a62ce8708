/*
 * Query options for tenant audit entries: every filter defaults to null, and Limit defaults to 50.
 */
namespace Dratelin.Contracts.Audit;

public sealed record TenantAuditQueryRequest(
    Guid? BranchId = null,
    string? EventType = null,
    string? TargetEntityType = null,
    DateTimeOffset? DateFromUtc = null,
    DateTimeOffset? DateToUtc = null,
    int Limit = 50);
