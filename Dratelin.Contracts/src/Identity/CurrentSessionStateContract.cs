/*
 * Immutable record of the caller's session state: authentication, realm, user, selected tenant and
 * branch, MFA status, policy version and active permissions.
 */
namespace Dratelin.Contracts.Identity;

public sealed record CurrentSessionStateContract(
    bool IsAuthenticated,
    string? Realm,
    Guid? SessionId,
    Guid? UserId,
    string? DisplayName,
    Guid? SelectedTenantId,
    Guid? SelectedBranchId,
    bool IsMfaVerified,
    long PolicyVersion,
    DateTimeOffset? ReauthenticatedAtUtc,
    IReadOnlyList<string> ActivePermissions);
