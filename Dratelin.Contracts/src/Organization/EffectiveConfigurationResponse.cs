/*
 * Positional record carrying one tenant's effective configuration, with an optional branch: the
 * active center and branch version ids and numbers, whether an unpublished draft exists, locale
 * and currency settings, Arabic receipt texts, intake and workflow rules, price-override approval,
 * feature switches, display preferences and per-field provenance entries.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Organization;

/// <summary>
/// The last five parameters have defaults, so callers can omit them, and ShortcutBindings and
/// ActionDockOrder are then null rather than empty. Generated record equality compares the list and
/// dictionary members by reference, not by their contents.
/// </summary>
public sealed record EffectiveConfigurationResponse(
    Guid TenantId,
    Guid? BranchId,
    Guid ActiveCenterVersionId,
    int ActiveCenterVersionNumber,
    Guid? ActiveBranchVersionId,
    int? ActiveBranchVersionNumber,
    bool HasUnpublishedDraft,
    string ActivityMode,
    string TemplateMode,

    string CountryCode,
    string CurrencyCode,
    int MinorUnitScale,
    string TimeZoneId,
    string PhoneValidationProfile,
    decimal OptionalPrintTaxPercent,

    string ReceiptHeaderTitleAr,
    string WarrantyFooterNoteAr,
    IReadOnlyList<string> MandatoryIntakeFields,

    IReadOnlyList<string> AllowedWorkflowStatuses,
    decimal DefaultCommissionPercent,
    bool RequireSeparatePriceOverrideApprover,
    long PriceOverrideApprovalThresholdMinor,
    bool AllowDeliveryWithBalanceDue,
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool DepartmentsEnabled,
    Guid? PreferredBranchId,
    bool CompactTables,
    string DefaultLandingSection,
    IReadOnlyList<EffectiveFieldProvenanceDto> FieldSources,
    string InteractionMode = "Balanced",
    string ThemePreference = "light",
    bool ShortcutsEnabled = true,
    IReadOnlyDictionary<string, string>? ShortcutBindings = null,
    IReadOnlyList<string>? ActionDockOrder = null);
