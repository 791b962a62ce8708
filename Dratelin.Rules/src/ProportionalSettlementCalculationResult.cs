/*
 * Immutable record holding one proportional settlement calculation's minor-unit amounts,
 * collection ratio, delta and stage.
 */
namespace Dratelin.Rules;

public sealed record ProportionalSettlementCalculationResult(
    long TotalOrderAmountMinor,
    long EligibleCommissionMinor,
    long TotalCollectedAmountMinor,
    decimal CollectionRatio,
    long CumulativeAccruedMinor,
    long DeltaAmountMinor,
    SettlementStage Stage
);
