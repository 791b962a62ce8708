/*
 * Declares immutable request and response records for ownership transfers, the permission catalog
 * and role create or update; as sealed positional records, they compare by value and hold no
 * logic.
 */
using System;
using System.Collections.Generic;


namespace Dratelin.Contracts.Organization;

/// <summary>
/// CompletedAtUtc is nullable, so it may be absent, while ExpiresAtUtc is always present.
/// </summary>
public sealed record OwnershipTransferResponse(

    Guid TransferId,

    Guid TenantId,

    Guid InitiatedByOwnerUserId,

    Guid TargetMemberUserId,

    Guid TargetMembershipId,

    string ReasonAr,

    string Status,

    DateTimeOffset ExpiresAtUtc,

    DateTimeOffset? CompletedAtUtc,

    long Version);

public sealed record PermissionCatalogEntryResponse(

    string Code,

    string GroupCode,

    string GroupTitleAr,

    string ActionTitleAr,

    bool IsSensitive,

    string RequiredBranchFeature);

public sealed record CreateOrCloneRoleRequest(

    Guid OperationId,

    string RoleCode,

    string DisplayNameAr,

    string DescriptionAr,

    string SourceRoleOrTemplateCode,

    string DefaultScopeKind,

    IReadOnlyList<string> Permissions);

/// <summary>
/// Carries ExpectedVersion but no role code, unlike the create request.
/// </summary>
public sealed record UpdateRoleRequest(

    Guid OperationId,

    long ExpectedVersion,

    string DisplayNameAr,

    string DescriptionAr,

    string DefaultScopeKind,

    IReadOnlyList<string> Permissions);
