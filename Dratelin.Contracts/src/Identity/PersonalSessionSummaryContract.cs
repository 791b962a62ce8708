/*
 * Immutable record summarising one session: realm, selected tenant and branch, client summary,
 * timestamps, and whether it is the current one.
 */
namespace Dratelin.Contracts.Identity;

public sealed record PersonalSessionSummaryContract(
    Guid SessionId,
    string Realm,
    Guid? SelectedTenantId,
    Guid? SelectedBranchId,
    string? UserAgentSummary,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsCurrentSession);
