using System;

namespace Dratelin.Contracts.Identity;

/// <summary>
/// Request to switch the active tenant context for a workspace session.
/// </summary>
public sealed record SwitchWorkspaceContextRequest(
    Guid TenantId,
    Guid? BranchId = null);
