using System;

namespace Dratelin.Rules
{
    /// <summary>
    /// Structured result containing a full calculation breakdown of a pricing quote.
    /// All amounts are represented in the minor unit of the base invoice currency.
    /// </summary>
    public readonly record struct PriceQuoteBreakdown(
        long BasePriceMinor,
        long AddonsPriceMinor,
        long SubtotalMinor,
        long DiscountMinor,
        long TaxMinor,
        long TotalMinor);

    /// <summary>
    /// Structured evaluation result detailing quota contraction surpluses on plan downgrades.
    /// </summary>
    public readonly record struct DowngradeSurplusEvaluation(
        int CurrentActiveBranches,
        int TargetMaxBranches,
        int SurplusBranches,
        int CurrentActiveSeats,
        int TargetMaxSeats,
        int SurplusSeats,
        bool RequiresSelection);

    /// <summary>
    /// Stateless calculator for subscription billing and entitlement constraints.
    /// Implement fixed UI-level rounding with MidpointRounding.AwayFromZero
    /// to guarantee consistent multi-currency checkout quote integrity.
    /// </summary>
    public static class BillingAndEntitlementRules
    {
        /// <summary>
        /// Performs deterministic, standard fixed-point math quotation calculation.
        /// Example:
        /// Base = 175000, Branch/Seat Extras = 0, Explicit Percentage Coupon = 25.00% off, Tax = 5.00%
        /// 1. Subtotal = 175000 + 0 = 175000
        /// 2. Discount = 175000 * 25 / 100 = 43750
        /// 3. After Discount = 175000 - 43750 = 131250
        /// 4. Tax = round(131250 * 5.00 / 100, AwayFromZero) = round(6562.5) = 6563 (MidpointRounding.AwayFromZero)
        /// 5. Final Total = 131250 + 6563 = 137813
        /// </summary>
        public static PriceQuoteBreakdown CalculateQuoteBreakdown(
            long basePriceMinor,
            int extraBranchesCount,
            long extraBranchPriceMinor,
            int extraSeatsCount,
            long extraSeatPriceMinor,
            int? discountType,
            long discountValue,
            decimal simpleTaxPercent)
        {
            var safeBasePriceMinor = Math.Max(0L, basePriceMinor);
            var safeExtraBranchesCount = Math.Max(0, extraBranchesCount);

            // Extra branches and seats are normally currency-scaled from the base package currency on the application side
            // but they are also integer minor units.
            var safeExtraBranchPriceMinor = Math.Max(0L, extraBranchPriceMinor);
            var safeExtraSeatsCount = Math.Max(0, extraSeatsCount);
            var safeExtraSeatPriceMinor = Math.Max(0L, extraSeatPriceMinor);

            // Counts and prices are clamped to zero first, so negative inputs cannot lower the
            // subtotal. checked makes an overflow throw rather than wrap.
            var addonsPriceMinor = checked((safeExtraBranchesCount * safeExtraBranchPriceMinor) + (safeExtraSeatsCount * safeExtraSeatPriceMinor));
            var subtotalMinor = checked(safeBasePriceMinor + addonsPriceMinor);

            long discountMinor = 0;
            // Discount type 1 is a percentage clamped to 0–100, and type 2 is a fixed minor
            // amount. Any other type, or a value of zero or less, gives no discount.
            if (discountType.HasValue && discountValue > 0)
            {
                if (discountType.Value == 1) // Percentage
                {
                    var percent = Math.Clamp(discountValue, 0L, 100L);
                    // The percentage is computed in decimal, so large subtotals keep exact
                    // minor-unit precision before rounding. For example, 175000 at 25 percent
                    // gives 43750.
                    var calculatedDiscount = (decimal)subtotalMinor * percent / 100m;
                    discountMinor = (long)Math.Round(calculatedDiscount, MidpointRounding.AwayFromZero);
                }
                else if (discountType.Value == 2) // Fixed
                {
                    // A fixed discount is capped at the subtotal, so afterDiscount is never
                    // negative.
                    discountMinor = Math.Min(subtotalMinor, discountValue);
                }
            }

            var afterDiscountMinor = Math.Max(0L, subtotalMinor - discountMinor);

            long taxMinor = 0;
            // Tax applies after the discount. A rate above 100 is clamped to 100. For example,
            // 131250 at 5 percent gives 6562.5, which rounds to 6563.
            if (simpleTaxPercent > 0m)
            {
                var taxPercent = Math.Clamp(simpleTaxPercent, 0m, 100m);
                var calculatedTax = (decimal)afterDiscountMinor * (taxPercent / 100m);
                taxMinor = (long)Math.Round(calculatedTax, MidpointRounding.AwayFromZero);
            }

            var finalTotalMinor = checked(afterDiscountMinor + taxMinor);

            return new PriceQuoteBreakdown(
                BasePriceMinor: safeBasePriceMinor,
                AddonsPriceMinor: addonsPriceMinor,
                SubtotalMinor: subtotalMinor,
                DiscountMinor: discountMinor,
                TaxMinor: taxMinor,
                TotalMinor: finalTotalMinor);
        }

        /// <summary>
        /// Calculates the prorated credit for an ongoing cycle plan upgrade.
        /// Proration Credit = ((new_plan_minor - current_plan_minor) * remaining_days_in_cycle) / total_days_in_cycle
        /// </summary>
        public static long CalculateProratedUpgradeCredit(
            long currentPlanPriceMinor,
            long newPlanPriceMinor,
            int totalDaysInCycle,
            int remainingDaysInCycle)
        {
            // Only upgrades give credit. An equal or cheaper plan, or zero days, returns 0.
            var fullCostDifference = newPlanPriceMinor - currentPlanPriceMinor;
            if (fullCostDifference <= 0L || totalDaysInCycle <= 0 || remainingDaysInCycle <= 0)
            {
                return 0L;
            }

            // Remaining days are capped at the cycle length, so the credit never exceeds the full
            // difference. For example, a difference of 3000 with 10 of 30 days left gives 1000.
            var safeRemainingDays = Math.Min(totalDaysInCycle, remainingDaysInCycle);
            return (long)Math.Round(
                ((decimal)fullCostDifference * safeRemainingDays) / totalDaysInCycle,
                MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Evaluates new plan limits against current active allocations, identifying
        /// surplus branches and seats that require a selection before the downgrade.
        /// </summary>
        public static DowngradeSurplusEvaluation EvaluateDowngradeSurplus(
            int currentActiveBranches,
            int targetPlanIncludedBranches,
            int targetExtraBranches,
            int currentActiveSeats,
            int targetPlanIncludedSeats,
            int targetExtraSeats)
        {
            // Every target plan keeps a quota of at least one branch and one seat.
            var targetMaxBranches = Math.Max(1, targetPlanIncludedBranches + Math.Max(0, targetExtraBranches));
            // Example: 2 included seats, 1 extra and 5 active gives a max of 3 with 2 surplus
            // seats.
            var targetMaxSeats = Math.Max(1, targetPlanIncludedSeats + Math.Max(0, targetExtraSeats));

            // Surplus is floored at zero, so having fewer active items than the limit never shows
            // as negative.
            var surplusBranches = Math.Max(0, currentActiveBranches - targetMaxBranches);
            var surplusSeats = Math.Max(0, currentActiveSeats - targetMaxSeats);

            var requiresSelection = surplusBranches > 0 || surplusSeats > 0;

            return new DowngradeSurplusEvaluation(
                CurrentActiveBranches: currentActiveBranches,
                TargetMaxBranches: targetMaxBranches,
                SurplusBranches: surplusBranches,
                CurrentActiveSeats: currentActiveSeats,
                TargetMaxSeats: targetMaxSeats,
                SurplusSeats: surplusSeats,
                RequiresSelection: requiresSelection);
        }

        /// <summary>
        /// Evaluates granular branch/user permission entitlements from active packages.
        /// </summary>
        public static FeatureEntitlementOutcome EvaluateFeatureEntitlement(
            bool isPlanSupported,
            bool isBranchEnabled,
            bool hasUserPermission)
        {
            // Checks run from plan to branch to user, and the first failure is the reported
            // outcome.
            if (!isPlanSupported)
            {
                return FeatureEntitlementOutcome.PlanFeatureNotIncluded;
            }

            if (!isBranchEnabled)
            {
                return FeatureEntitlementOutcome.BranchFeatureDisabled;
            }

            if (!hasUserPermission)
            {
                return FeatureEntitlementOutcome.PermissionDenied;
            }

            return FeatureEntitlementOutcome.Allowed;
        }

        /// <summary>
        /// Performs deterministic evaluation checks for coupon code eligibility.
        /// </summary>
        public static CouponEligibilityOutcome ValidateCouponEligibility(
            bool isActive,
            DateTimeOffset startsAtUtc,
            DateTimeOffset expiresAtUtc,
            int maxRedemptions,
            int currentRedemptions,
            int currentReservations,
            string couponCurrency,
            string targetCurrency,
            int? targetCycle,
            int quoteCycle,
            DateTimeOffset nowUtc)
        {
            if (!isActive)
            {
                return CouponEligibilityOutcome.NotFoundOrInactive;
            }

            // Both bounds are inclusive: the exact start and expiry instants are eligible.
            if (nowUtc < startsAtUtc)
            {
                return CouponEligibilityOutcome.NotStarted;
            }

            if (nowUtc > expiresAtUtc)
            {
                return CouponEligibilityOutcome.Expired;
            }

            // Reservations count toward the limit, so held redemptions block new ones. A
            // maxRedemptions of 0 or less always gives QuotaExhausted.
            if ((currentRedemptions + currentReservations) >= maxRedemptions)
            {
                return CouponEligibilityOutcome.QuotaExhausted;
            }

            // Currency match ignores surrounding whitespace and letter case
            if (!string.IsNullOrWhiteSpace(couponCurrency)
                && !string.Equals(couponCurrency.Trim(), targetCurrency.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return CouponEligibilityOutcome.CurrencyMismatch;
            }

            // A null targetCycle means the coupon applies to any billing cycle.
            if (targetCycle.HasValue && targetCycle.Value != quoteCycle)
            {
                return CouponEligibilityOutcome.BillingCycleMismatch;
            }

            return CouponEligibilityOutcome.Eligible;
        }
    }
}
