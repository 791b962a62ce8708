using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Organization;

/// <summary>
/// Personal workspace preferences to save for the current user.
/// </summary>
public sealed record SaveUserWorkspacePreferenceRequest(
    Guid? PreferredBranchId,
    bool CompactTables,
    string DefaultLandingSection,
    string? InteractionMode = null,
    string? ThemePreference = null,
    bool? ShortcutsEnabled = null,
    IReadOnlyDictionary<string, string>? ShortcutBindings = null,
    IReadOnlyList<string>? ActionDockOrder = null);

/// <summary>
/// Per-field provenance of an effective value.
/// </summary>
public sealed record EffectiveFieldProvenanceDto(string FieldKey, string EffectiveValue, string ValueSource);
