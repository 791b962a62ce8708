/*
 * Two immutable request records for an onboarding wizard, one to save a step and one to complete
 * it, carrying the same fields except that completion adds an operation identifier.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// Only ResumptionKey, MinorUnitScale and the tax percent are nullable; omitted flags leave
/// inventory on and the other three off.
/// </summary>
public sealed record SaveOnboardingWizardStepRequest(
    string? ResumptionKey,
    string BusinessDisplayName,
    string InitialBranchName,
    string InitialBranchCode,
    string PhoneNumber,
    string ActivityMode,
    string TeamMode,
    string TemplateMode,
    string CountryCode,
    string CurrencyCode,
    int? MinorUnitScale,
    string TimeZoneId,
    decimal? OptionalPrintTaxPercent,
    bool InventoryEnabled = true,
    bool ShiftsEnabled = false,
    bool ApprovalsEnabled = false,
    bool DepartmentsEnabled = false);

/// <summary>
/// Its OperationId comes second, so positional arguments shift against the save request.
/// </summary>
public sealed record CompleteOnboardingWizardRequest(
    string? ResumptionKey,
    Guid OperationId,
    string BusinessDisplayName,
    string InitialBranchName,
    string InitialBranchCode,
    string PhoneNumber,
    string ActivityMode,
    string TeamMode,
    string TemplateMode,
    string CountryCode,
    string CurrencyCode,
    int? MinorUnitScale,
    string TimeZoneId,
    decimal? OptionalPrintTaxPercent,
    bool InventoryEnabled = true,
    bool ShiftsEnabled = false,
    bool ApprovalsEnabled = false,
    bool DepartmentsEnabled = false);
