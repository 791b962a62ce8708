/*
 * Immutable records that carry role data between callers and the organization service: a proposed
 * permission list for an impact preview, its result, an archive request, a role description and a
 * role assignment. They hold data only, with no validation or logic.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Organization;

public sealed record PreviewRoleImpactRequest(
    IReadOnlyList<string> ProposedPermissions
);

/// <summary>
/// The permission lists are separate from AffectedBranchIds.
/// </summary>
public sealed record RoleImpactPreviewResponse(
    Guid RoleId,
    string RoleCode,
    int AffectedActiveMembershipsCount,
    IReadOnlyList<Guid> AffectedBranchIds,
    IReadOnlyList<string> AddedPermissions,
    IReadOnlyList<string> RemovedPermissions,
    IReadOnlyList<string> AddedSensitivePermissions,
    string SummaryAr
);

/// <summary>
/// ExpectedVersion is a long, like CenterRoleResponse.Version.
/// </summary>
public sealed record ArchiveRoleRequest(
    Guid OperationId,
    long ExpectedVersion
);

public sealed record CenterRoleResponse(
    Guid RoleId,
    string RoleCode,
    string DisplayNameAr,
    string DescriptionAr,
    string? BaseTemplateCode,
    bool IsSystemSeeded,
    string DefaultScopeKind,
    IReadOnlyList<string> Permissions,
    string Status,
    long Version
);

/// <summary>
/// BranchId and DepartmentId are nullable, so either may be absent.
/// </summary>
public sealed record AssignRoleToMemberRequest(
    Guid OperationId,
    Guid MembershipId,
    string RoleCode,
    string ScopeKind,
    Guid? BranchId,
    Guid? DepartmentId
);
