/*
 * Declares one immutable positional record that gathers workspace shell state (tenant, selected
 * branch, currency, user, navigation, preferences, recent orders and plan flags) into one value
 * compared by record value equality.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Workspace;

/// <summary>
/// Trailing parameters carry defaults, so callers may omit them. The optional lists default to null
/// rather than empty, so readers must null-check them.
/// </summary>
public sealed record WorkspaceShellStateContract(
    Guid TenantId,
    string CenterName,
    Guid SelectedBranchId,
    string SelectedBranchName,
    string CurrencyCode,
    int MinorUnitScale,
    string UserDisplayName,
    bool IsOnline,
    string WriteLockedReasonAr,
    IReadOnlyList<WorkspaceBranchOptionContract> Branches,
    IReadOnlyList<WorkspaceNavigationItemContract> NavigationItems,
    IReadOnlyList<string> MandatoryIntakeFields,
    WorkspaceUserPreferencesContract Preferences,
    IReadOnlyList<WorkspaceOrderRowContract> RecentOrders,
    bool CanCollectIntakeDeposit = true,
    bool CanViewTreasury = true,
    string PlanMode = "Extended",
    bool IsCommercialReadOnly = false,
    string? CommercialBannerMessageAr = null,
    string? CommercialRenewalUrl = null,
    IReadOnlyList<string>? EnabledEnterpriseModules = null,
    IReadOnlyList<string>? GrantedPermissions = null,
    bool IsOwner = false,
    string CountryCode = "EG",
    string PrimaryRoleCode = "",
    string PrimaryRoleLabelAr = "");
