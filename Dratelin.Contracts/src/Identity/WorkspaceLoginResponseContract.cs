using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Identity;

/// <summary>
/// Workspace login response contract.
/// The Workspace API returns this after successful authentication.
/// </summary>
public sealed record WorkspaceLoginResponseContract(
    Guid SessionId,
    Guid UserId,
    string DisplayName,
    string Email,
    Guid? SelectedTenantId,
    Guid? SelectedBranchId,
    string CsrfToken,
    long PolicyVersion,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<TenantContextOptionContract> AvailableContexts);
