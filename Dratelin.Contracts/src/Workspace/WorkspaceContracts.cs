/*
 * Immutable record shapes for workspace data: selectable branches with per-feature flags,
 * navigation entries, and per-user workspace preferences, all compared by value.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Workspace;

/// <summary>
/// Each feature flag is a separate bool alongside IsActive.
/// </summary>
public sealed record WorkspaceBranchOptionContract(
    Guid BranchId,
    string BranchCode,
    string DisplayName,
    bool IsActive,
    bool RepairsEnabled,
    bool SalesEnabled,
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool DepartmentsEnabled);

public sealed record WorkspaceNavigationItemContract(
    string Id,
    string LabelAr,
    string Route,
    string IconKey,
    bool Visible);

/// <summary>
/// PreferredBranchId is nullable, so preferences may name no branch.
/// </summary>
public sealed record WorkspaceUserPreferencesContract(
    Guid? PreferredBranchId,
    bool CompactTables,
    string DefaultLandingSection,
    string InteractionMode,
    string ThemePreference,
    bool ShortcutsEnabled,
    IReadOnlyDictionary<string, string> ShortcutBindings,
    IReadOnlyList<string> ActionDockOrder);
