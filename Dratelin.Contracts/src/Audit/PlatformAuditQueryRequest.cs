/*
 * Holds optional filters for querying platform audit records; each filter defaults to null, and
 * Limit defaults to 50 when omitted.
 */
namespace Dratelin.Contracts.Audit;

public sealed record PlatformAuditQueryRequest(
    Guid? AdminUserId = null,
    string? ActionCode = null,
    Guid? TargetTenantId = null,
    DateTimeOffset? DateFromUtc = null,
    DateTimeOffset? DateToUtc = null,
    int Limit = 50);
