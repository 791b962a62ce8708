
namespace Dratelin.Rules;

/// <summary>
/// Policy snapshot for computing the minimum allowed selling price in minor units (cost major × minor unit factor).
/// </summary>
public readonly record struct PriceFloorPolicy(
    FloorSourceKind Kind,
    long? FixedFloorMinor,
    decimal? MinMarginPercent);

/// <summary>
/// Result of evaluating a candidate sell price against item + category policies (resolution: item overrides category when
/// <see cref="FloorSourceKind"/> on the item is not <see cref="FloorSourceKind.None"/>).
/// </summary>
public readonly record struct SalePriceFloorEvaluation(
    long EffectiveFloorMinor,
    bool IsCompliant,
    bool CanOverrideOnlineWithAuthorization,
    bool IsBlockedOffline);

public static class SalePriceFloor
{
    /// <summary>
    /// When effective policy is <see cref="FloorSourceKind.None"/> the floor is 0 minor units so any non-negative candidate passes.
    /// When the candidate is strictly below floor: online clerk sees blocking; authorized owner may override; offline is fail-closed.
    /// </summary>
    public static SalePriceFloorEvaluation Evaluate(
        long candidateUnitPriceMinor,
        decimal movingAverageUnitCostMajor,
        int minorUnitScale,
        PriceFloorPolicy itemPolicy,
        PriceFloorPolicy categoryPolicy)
    {
        // The item policy wins whenever its kind is not None, even if its values are null;
        // otherwise the category policy applies, which may itself be None.
        PriceFloorPolicy chosen = itemPolicy.Kind != FloorSourceKind.None ? itemPolicy : categoryPolicy;
        long floorMinor = ComputeFloorMinor(chosen, movingAverageUnitCostMajor, minorUnitScale);
        // Equality with the floor counts as compliant.
        bool compliant = candidateUnitPriceMinor >= floorMinor;

        if (compliant)
        {
            return new SalePriceFloorEvaluation(floorMinor, true, CanOverrideOnlineWithAuthorization: false, IsBlockedOffline: false);
        }

        // A below-floor price always reports both flags together; deciding which applies is left
        // to the caller's online or offline state.
        return new SalePriceFloorEvaluation(floorMinor, false, CanOverrideOnlineWithAuthorization: true, IsBlockedOffline: true);
    }

    private static long ComputeFloorMinor(PriceFloorPolicy policy, decimal movingAverageUnitCostMajor, int minorUnitScale)
    {
        // Scales outside 0–4 throw before the policy kind is examined, even for None or fixed
        // floors.
        decimal priceMultiplier = minorUnitScale switch
        {
            0 => 1m,
            1 => 10m,
            2 => 100m,
            3 => 1_000m,
            4 => 10_000m,
            _ => throw new ArgumentOutOfRangeException(nameof(minorUnitScale)),
        };

        // Margin floors round half away from zero: cost 12.345 at scale 2 with 10% gives 1234.5 ×
        // 1.1 = 1357.95, rounded to 1358 minor units.
        return policy.Kind switch
        {
            FloorSourceKind.None => 0L,
            FloorSourceKind.FixedMinor => Math.Max(0L, policy.FixedFloorMinor ?? 0L),
            FloorSourceKind.MarginPercentOverCost => (long)decimal.Round(
                movingAverageUnitCostMajor * priceMultiplier * (1m + (policy.MinMarginPercent ?? 0m) / 100m),
                decimals: 0,
                mode: MidpointRounding.AwayFromZero),
            _ => 0L,
        };
    }
}
