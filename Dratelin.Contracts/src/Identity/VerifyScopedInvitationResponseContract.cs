/*
 * Immutable verification response with the same fields, in the same order, as the
 * issued-invitation record.
 */
namespace Dratelin.Contracts.Identity;

public sealed record VerifyScopedInvitationResponseContract(
    Guid InvitationTokenId,
    string TargetEmailNormalized,
    Guid TenantId,
    Guid? BranchId,
    string InvitedRoleCode,
    DateTimeOffset ExpiresAtUtc);
