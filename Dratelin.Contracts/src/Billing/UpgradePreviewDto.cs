/*
 * Gives both plan prices, total and remaining cycle days, the prorated amount and a currency code.
 */
namespace Dratelin.Contracts.Billing;

public sealed record UpgradePreviewDto(
    long CurrentPlanPriceMinor,
    long TargetPlanPriceMinor,
    int TotalDaysInCycle,
    int RemainingDaysInCycle,
    long ProratedAmountMinor,
    string CurrencyCode
);
