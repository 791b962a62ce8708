/*
 * Immutable records carry a tenant with its accessible branches and their role codes, plus login
 * credentials that may name a preferred tenant and branch.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Identity;

public sealed record TenantContextOptionContract(Guid TenantId, string TenantSlug, string TenantDisplayName, bool HasAllBranchesAccess, long PolicyVersion, IReadOnlyList<BranchContextOptionContract> AccessibleBranches);

public sealed record BranchContextOptionContract(Guid BranchId, string BranchCode, string BranchDisplayName, IReadOnlyList<string> EffectiveRoleCodes);

/// <summary>
/// Both preferences default to null, so callers may leave them out.
/// </summary>
public sealed record WorkspaceLoginRequest(string Email, string Password, Guid? PreferredTenantId = null, Guid? PreferredBranchId = null);
