/*
 * Positional record describing one role assignment, its scope and active state.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// BranchId and DepartmentId are nullable, so either may be absent.
/// </summary>
public sealed record RoleAssignmentResponse(
    Guid AssignmentId,
    Guid MembershipId,
    Guid RoleId,
    string RoleCode,
    string ScopeKind,
    Guid? BranchId,
    Guid? DepartmentId,
    bool IsActive,
    long NewMembershipPolicyVersion,
    long Version);
