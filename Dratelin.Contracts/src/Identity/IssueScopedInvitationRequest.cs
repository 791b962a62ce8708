/*
 * Immutable request to invite an email with a role, optional branch and hours defaulting to 48.
 */
namespace Dratelin.Contracts.Identity;

public sealed record IssueScopedInvitationRequest(
    Guid OperationId,
    string TargetEmail,
    Guid? BranchId,
    string InvitedRoleCode,
    int ExpiresInHours = 48);
