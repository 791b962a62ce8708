/*
 * Immutable result of issuing an invitation: token id, normalized email, tenant, optional branch,
 * role and expiry time.
 */
namespace Dratelin.Contracts.Identity;

public sealed record ScopedInvitationIssuedContract(
    Guid InvitationTokenId,
    string TargetEmailNormalized,
    Guid TenantId,
    Guid? BranchId,
    string InvitedRoleCode,
    DateTimeOffset ExpiresAtUtc);
