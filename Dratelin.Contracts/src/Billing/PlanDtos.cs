/*
 * Immutable records carry billing plan data: a plan price, add-ons with their own price lists, and
 * the fields for a new plan draft request.
 */
namespace Dratelin.Contracts.Billing;

/// <summary>
/// CountryCode is "EG" when a caller omits it, and PlanAddonPriceDto uses the same default.
/// </summary>
public sealed record PlanPriceDto(
    Guid PriceId,
    string BillingCycle,
    string CurrencyCode,
    int MinorUnitScale,
    long PriceMinor,
    decimal SimpleTaxPercent,
    string CountryCode = "EG");

public sealed record PlanAddonDto(
    Guid AddonId, string AddonCode,
    string DisplayNameAr, string ResourceKind,
    int QuantityPerUnit, int MaxAllowedUnits,
    IReadOnlyList<PlanAddonPriceDto> Prices);

public sealed record PlanAddonPriceDto(
    Guid PriceId, string BillingCycle, string CurrencyCode,
    long PriceMinor, string CountryCode = "EG");

public sealed record CreatePlanDraftRequest(
    string Code,
    string DisplayNameAr,
    string DescriptionAr,
    string Category,
    int SortOrder,
    bool AllowsWindowsApp,
    int DefaultTrialDays);
