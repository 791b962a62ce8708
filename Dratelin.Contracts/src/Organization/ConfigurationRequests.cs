/*
 * Request shapes for three configuration actions: saving a draft, publishing, and rolling back to
 * an earlier version. All three carry an operation id, a scope level given as a string, and a
 * branch id that may be null.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// Holds the full set of settings in one flat record. Percentages are decimals, while the
/// price-override threshold is a long named in minor units.
/// </summary>
public sealed record SaveConfigurationDraftRequest(
    Guid OperationId,
    string ScopeLevel,
    Guid? BranchId,

    // Global-only fields.
    string? ActivityMode,
    string? TemplateMode,
    string? CountryCode,
    string? CurrencyCode,
    int MinorUnitScale,
    string? TimeZoneId,
    string? PhoneValidationProfile,
    decimal OptionalPrintTaxPercent,
    string? ReceiptHeaderTitleAr,
    string? WarrantyFooterNoteAr,

    IReadOnlyList<string>? MandatoryIntakeFields,
    IReadOnlyList<string>? AllowedWorkflowStatuses,
    decimal DefaultCommissionPercent,
    bool RequireSeparatePriceOverrideApprover,
    long PriceOverrideApprovalThresholdMinor,
    bool AllowDeliveryWithBalanceDue,

    // Feature module toggles
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool DepartmentsEnabled);

/// <summary>
/// Carries no settings of its own, only the scope and an optional reason.
/// </summary>
public sealed record PublishConfigurationRequest(
    Guid OperationId,
    string ScopeLevel,
    Guid? BranchId,
    string? ChangeReasonAr);

/// <summary>
/// Has the same shape as the publish request, plus TargetVersionId naming the version to return to.
/// </summary>
public sealed record RollbackConfigurationRequest(
    Guid OperationId,
    string ScopeLevel,
    Guid? BranchId,
    Guid TargetVersionId,
    string? ChangeReasonAr);
