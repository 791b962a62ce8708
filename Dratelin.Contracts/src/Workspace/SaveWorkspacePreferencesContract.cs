/*
 * Positional record carrying workspace preferences to save: layout, theme, interaction mode,
 * keyboard shortcuts and action dock order.
 */
namespace Dratelin.Contracts.Workspace;

/// <summary>
/// A null PreferredBranchId carries no preferred branch; equality compares both collections by
/// reference, not content.
/// </summary>
public sealed record SaveWorkspacePreferencesContract(
    Guid? PreferredBranchId,
    bool CompactTables,
    string DefaultLandingSection,
    string InteractionMode,
    string ThemePreference,
    bool ShortcutsEnabled,
    IReadOnlyDictionary<string, string> ShortcutBindings,
    IReadOnlyList<string> ActionDockOrder);
