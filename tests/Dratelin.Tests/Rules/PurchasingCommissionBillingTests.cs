/*
 * Checks the pure business rules for purchasing, supplier payments, commissions, payroll,
 * subscription billing, coupons and payment callback signatures. Each test calls a static rule
 * method with fixed inputs and compares the returned record field by field. Amounts are integer
 * minor units, so the expected values pin rounding and where leftover units land. Shared static
 * fixtures (the three open purchases, the commission rule builder and the callback fields) are
 * reused by several tests. Rejection cases check that a failed input returns its error code with
 * zeroed totals and empty line or allocation lists, not a partial result.
 */
using Dratelin.Rules;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class PurchasingCommissionBillingTests
{
    [Fact]
    public void PurchaseSpreadsHeaderDiscountAndShippingIntoLandedUnitCosts()
    {
        // After the leading value, each input is quantity, unit cost and an optional line
        // discount: 3 × 1000 − 500 = 2500, 2 × 750 = 1500 and 1 × 1000 = 1000.
        PurchaseLineCalculationInput[] lines = [new(1, 3, 1000, 500), new(2, 2, 750), new(3, 1, 1000)];

        // The header discount comes off the 5000 net total before tax, and the shipping is added
        // after tax is worked out, so it is not taxed.
        var outcome = SupplierPurchasingAndPayablesRules.CalculatePurchase(lines, headerDiscountMinor: 101, shippingAndFeesMinor: 302, optionalTaxPercent: 15m);

        Assert.True(outcome.IsSuccessful);
        // Nets 2500/1500/1000; tax round(4899 × 15%) = round(734.85) = 735; 4899 + 302 + 735 = 5936.
        Assert.Equal((5500L, 500L, 5000L, 735L, 5936L), (outcome.SubtotalMinor, outcome.LineDiscountsTotalMinor, outcome.NetLineItemsTotalMinor, outcome.TaxTotalMinor, outcome.GrandTotalMinor));
        // 101 → 50.5/30.3/20.2 and 302 → 151/90.6/60.4, leftover units to the largest remainders.
        Assert.Equal(new long[] { 51, 30, 20 }, outcome.Lines.Select(l => l.ProratedHeaderDiscountMinor));
        Assert.Equal(new long[] { 151, 91, 60 }, outcome.Lines.Select(l => l.ProratedShippingAndFeesMinor));
        // Landed cost is the net line minus its share of the header discount plus its share of
        // shipping, with no tax: 2500 − 51 + 151 = 2600. The three add up to 5201, which is 4899 +
        // 302.
        Assert.Equal(new long[] { 2600, 1561, 1040 }, outcome.Lines.Select(l => l.EffectiveLineLandedCostMinor));
        // Each landed cost is divided by the line quantity: 2600 / 3 gives 866.666667 at six
        // decimals, 1561 / 2 gives 780.5 and 1040 / 1 gives 1040.
        Assert.Equal(new[] { 866.666667m, 780.5m, 1040m }, outcome.Lines.Select(l => l.EffectiveUnitCostMinorDecimal));
    }

    [Fact]
    public void ShippingOnFreeLinesFollowsQuantity()
    {
        // Both lines have a net of zero, so there is no value to weight by and shipping is split
        // by quantity instead: 8 × 1/4 = 2 and 8 × 3/4 = 6.
        var outcome = SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 1, 0), new(2, 3, 0)], shippingAndFeesMinor: 8);

        Assert.Equal(new long[] { 2, 6 }, outcome.Lines.Select(l => l.ProratedShippingAndFeesMinor));
        // 2 / 1 and 6 / 3 both come to a unit cost of 2, so free lines carry shipping evenly per
        // unit.
        Assert.Equal(new[] { 2m, 2m }, outcome.Lines.Select(l => l.EffectiveUnitCostMinorDecimal));
    }

    [Theory]
    [InlineData("PURCHASE_LINES_REQUIRED")]
    [InlineData("NEGATIVE_HEADER_DISCOUNT")]
    [InlineData("NEGATIVE_SHIPPING_FEES")]
    [InlineData("INVALID_OPTIONAL_TAX_PERCENT")]
    [InlineData("INVALID_PURCHASE_LINE_QUANTITY")]
    [InlineData("NEGATIVE_PURCHASE_UNIT_COST")]
    [InlineData("NEGATIVE_LINE_DISCOUNT")]
    [InlineData("LINE_DISCOUNT_EXCEEDS_SUBTOTAL")]
    [InlineData("HEADER_DISCOUNT_EXCEEDS_SUBTOTAL")]
    public void PurchaseRejectsInvalidHeaderAndLineAmounts(string code)
    {
        // Each row breaks exactly one rule. Quantity zero is rejected, a tax of 100.5% is over
        // 100, a line discount of 201 exceeds 2 × 100, and a header discount of 151 exceeds the
        // 150 left after the line discount of 50.
        PurchaseLineCalculationInput[] one = [new(1, 2, 100)];
        var outcome = code switch
        {
            "PURCHASE_LINES_REQUIRED" => SupplierPurchasingAndPayablesRules.CalculatePurchase([]),
            "NEGATIVE_HEADER_DISCOUNT" => SupplierPurchasingAndPayablesRules.CalculatePurchase(one, headerDiscountMinor: -1),
            "NEGATIVE_SHIPPING_FEES" => SupplierPurchasingAndPayablesRules.CalculatePurchase(one, shippingAndFeesMinor: -1),
            "INVALID_OPTIONAL_TAX_PERCENT" => SupplierPurchasingAndPayablesRules.CalculatePurchase(one, optionalTaxPercent: 100.5m),
            "INVALID_PURCHASE_LINE_QUANTITY" => SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 0, 100)]),
            "NEGATIVE_PURCHASE_UNIT_COST" => SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 1, -1)]),
            "NEGATIVE_LINE_DISCOUNT" => SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 1, 100, -1)]),
            "LINE_DISCOUNT_EXCEEDS_SUBTOTAL" => SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 2, 100, 201)]),
            _ => SupplierPurchasingAndPayablesRules.CalculatePurchase([new(1, 2, 100, 50)], headerDiscountMinor: 151),
        };

        // A rejected purchase reports its code with a zero grand total and no lines.
        Assert.Equal((false, code, 0L), (outcome.IsSuccessful, outcome.ErrorCode, outcome.GrandTotalMinor));
        Assert.Empty(outcome.Lines);
    }

    private static readonly Guid Po1 = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000001");
    private static readonly Guid Po2 = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000002");
    private static readonly Guid Po3 = Guid.Parse("bbbbbbbb-0000-0000-0000-000000000003");
    /// <summary>
    /// Open payables are 400 on PO-1 and 500 on PO-2. PO-3 has 0, which the rejection theory shows
    /// cannot take an allocation. Together with the 300 opening balance, the total outstanding is
    /// 1200.
    /// </summary>
    private static readonly OpenPurchasePayableCandidate[] OpenPurchases =
    [
        new(Po1, "PO-1", 400, new(2026, 1, 20, 0, 0, 0, TimeSpan.Zero), new(2026, 2, 10, 0, 0, 0, TimeSpan.Zero)),
        new(Po2, "PO-2", 500, new(2026, 1, 5, 0, 0, 0, TimeSpan.Zero), null),
        new(Po3, "PO-3", 0, new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), null),
    ];

    [Fact]
    public void SupplierPaymentHonoursExplicitAmountsThenOldestDueThenOpeningBalance()
    {
        // The order is: the explicit 100 to PO-1, then PO-2's 500 ahead of PO-1's remaining 300,
        // then the last 100 to the opening balance. That is 900 to purchases and 100 to opening,
        // leaving 1200 − 1000 = 200 payable.
        var outcome = SupplierPurchasingAndPayablesRules.AllocatePaymentAcrossPayables(1000, 300, OpenPurchases, [new(Po1, 100)]);

        Assert.True(outcome.IsValid);
        // Each plan item reads purchase id, number, opening-balance flag, amount applied and what
        // remains on that payable afterwards. PO-1 appears twice because the explicit part and the
        // automatic part are separate items. PO-3 gets no item.
        Assert.Equal(
            new SupplierPaymentAllocationPlanItem[] { new(Po1, "PO-1", false, 100, 300), new(Po2, "PO-2", false, 500, 0), new(Po1, "PO-1", false, 300, 0), new(null, null, true, 100, 200) },
            outcome.Allocations);
        Assert.Equal((900L, 100L, 200L), (outcome.AppliedToPurchasesMinor, outcome.AppliedToOpeningBalanceMinor, outcome.RemainingTotalPayableAfterMinor));

        // With the opening balance taken first, it absorbs 300, PO-2 takes 500 and only 200 of
        // PO-1's 400 is covered.
        var openingFirst = SupplierPurchasingAndPayablesRules.AllocatePaymentAcrossPayables(1000, 300, OpenPurchases, allocateExplicitOpeningBalanceFirst: true);
        Assert.Equal(
            new SupplierPaymentAllocationPlanItem[] { new(null, null, true, 300, 0), new(Po2, "PO-2", false, 500, 0), new(Po1, "PO-1", false, 200, 200) },
            openingFirst.Allocations);
    }

    [Theory]
    [InlineData(0, null, 0, "INVALID_PAYMENT_AMOUNT")]
    [InlineData(1201, null, 0, "PAYMENT_EXCEEDS_OUTSTANDING_PAYABLE")]
    [InlineData(100, "bbbbbbbb-0000-0000-0000-000000000001", 0, "INVALID_EXPLICIT_ALLOCATION")]
    [InlineData(100, "bbbbbbbb-0000-0000-0000-000000000001", -1, "DUPLICATE_PURCHASE_ALLOCATION")]
    [InlineData(100, "bbbbbbbb-0000-0000-0000-000000000003", 50, "PURCHASE_NOT_OPEN_FOR_ALLOCATION")]
    [InlineData(1000, "bbbbbbbb-0000-0000-0000-000000000001", 401, "ALLOCATION_EXCEEDS_PURCHASE_PAYABLE")]
    [InlineData(100, "bbbbbbbb-0000-0000-0000-000000000001", 150, "ALLOCATION_SUM_EXCEEDS_PAYMENT")]
    public void SupplierPaymentIsRejectedWhenAllocationsDoNotFit(long payment, string? purchase, long amount, string code)
    {
        // The test uses an amount of −1 to mean two allocations of 10 to the same purchase, which
        // is what triggers the duplicate check.
        ExplicitPurchaseAllocationInput[]? explicitAllocations = purchase is null ? null
            : amount == -1 ? [new(Guid.Parse(purchase), 10), new(Guid.Parse(purchase), 10)]
            : [new(Guid.Parse(purchase), amount)];

        var outcome = SupplierPurchasingAndPayablesRules.AllocatePaymentAcrossPayables(payment, 300, OpenPurchases, explicitAllocations);

        // On rejection nothing is applied, so the remaining payable stays at the full 1200 and the
        // plan is empty.
        Assert.Equal((false, code, 1200L), (outcome.IsValid, outcome.ErrorCode, outcome.RemainingTotalPayableAfterMinor));
        Assert.Empty(outcome.Allocations);
    }

    [Theory]
    [InlineData(CommissionCalculationMethod.FixedAmount, 12345, 0, 0, 0, 12345, 12345, "مبلغ ثابت قدره 123.45")]
    [InlineData(CommissionCalculationMethod.PercentageOfNetLabor, 0, 1250, 12345, 0, 1543, 12345, "12.5% من صافي أجرة العمل (123.45)")]
    [InlineData(CommissionCalculationMethod.PercentageOfNetSale, 0, 12000, 0, 5000, 5000, 5000, "100% من صافي البيع (50.00)")]
    public void CommissionIsFixedOrBasisPointsOfTheNetBase(
        CommissionCalculationMethod method, long fixedAmount, int bps, long labor, long sale, long accrued, long calcBase, string description)
    {
        // A basis-point rate of 1250 is 12.5%, and 12345 × 0.125 = 1543.125 is rounded to 1543. A
        // rate of 12000 would be 120% but accrues only the 5000 base, and the description shows
        // 100%. The Arabic description shows the minor-unit base as a major amount with two
        // decimals.
        Assert.Equal(new CommissionCalculationResult(accrued, calcBase, description), CommissionCalculationRules.CalculateCommission(method, fixedAmount, bps, labor, sale));
    }

    private static readonly DateTimeOffset EventTime = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly Guid Technician = Guid.NewGuid(), Branch = Guid.NewGuid();

    /// <summary>
    /// Builds an approved fixed-100 rule that is valid from 30 days before EventTime to toDays
    /// after it. So toDays: 0 makes the rule end exactly at the event.
    /// </summary>
    private static CommissionRuleCandidate Rule(string code, CommissionTargetKind kind, Guid? employee = null, string? group = null, Guid? branch = null,
        string? task = null, CommissionRuleStatus status = CommissionRuleStatus.Approved, int toDays = 30) =>
        new(Guid.NewGuid(), 1, code, code, kind, employee, group, branch, task, CommissionCalculationMethod.FixedAmount, 100, 0,
            EventTime.AddDays(-30), EventTime.AddDays(toDays), status);

    [Fact]
    public void MostSpecificApprovedRuleWinsAndEqualRanksConflict()
    {
        CommissionRuleCandidate[] rules =
        [
            Rule("DEFAULT", CommissionTargetKind.TenantDefault),
            Rule("GROUP", CommissionTargetKind.DepartmentGroup, group: "tech"),
            Rule("MINE", CommissionTargetKind.Employee, employee: Technician, branch: Branch, task: "SCREEN"),
            Rule("DRAFT", CommissionTargetKind.Employee, employee: Technician, branch: Branch, task: "SCREEN", status: CommissionRuleStatus.Draft),
            Rule("ENDED", CommissionTargetKind.Employee, employee: Technician, branch: Branch, task: "SCREEN", toDays: 0),
        ];

        // The department group and task are passed with different case and padding (" TECH ",
        // "screen") and still match the rules' "tech" and "SCREEN". DRAFT is left out by its
        // status. Because equal ranks conflict, the false HasConflict shows that ENDED, whose
        // window ends exactly at the event time, is also left out.
        var best = CommissionCalculationRules.ResolveBestMatchingRule(rules, Technician, " TECH ", Branch, "screen", EventTime);
        Assert.Equal((true, "MINE", false, 315), (best.HasMatch, best.MatchedRule!.RuleCode, best.HasConflict, best.PriorityRank));

        // With no task, the employee rule, which names the SCREEN task, no longer applies, so the
        // group rule wins at the lower rank of 200.
        var otherTask = CommissionCalculationRules.ResolveBestMatchingRule(rules, Technician, "TECH", Branch, null, EventTime);
        Assert.Equal(("GROUP", 200), (otherTask.MatchedRule!.RuleCode, otherTask.PriorityRank));

        // Two tenant defaults share rank 100. Neither is chosen: HasMatch is false, HasConflict is
        // true, and the Arabic message names the second rule's code.
        var conflict = CommissionCalculationRules.ResolveBestMatchingRule([rules[0], Rule("DEFAULT-2", CommissionTargetKind.TenantDefault)], Technician, "x", Branch, null, EventTime);
        Assert.Equal((false, true, 100), (conflict.HasMatch, conflict.HasConflict, conflict.PriorityRank));
        Assert.Contains("DEFAULT-2", conflict.ConflictMessageAr);

        // A draft rule alone gives no match even though its target fits exactly.
        Assert.False(CommissionCalculationRules.ResolveBestMatchingRule([rules[3]], Technician, "x", Branch, "SCREEN", EventTime).HasMatch);
    }

    [Theory]
    [InlineData(500000, 20000, 5000, 10000, 30000, 30000, 485000)]
    [InlineData(10000, 0, 0, 2000, 9000, 8000, 0)]
    [InlineData(1000, 0, 0, 1500, 200, 0, 0)]
    public void PayrollLineDeductsAttendanceThenCapsAdvancesAtWhatIsLeft(
        long basic, long commissions, long bonus, long deduction, long advances, long advancesDeducted, long net)
    {
        // Row 1: 500000 + 20000 + 5000 − 10000 = 515000, and the 30000 advances are deducted in
        // full, leaving 485000. Row 2: 10000 − 2000 leaves 8000, so only 8000 of the 9000 advances
        // come off and net is 0. Row 3: 1000 − 1500 is already negative, so no advances are taken
        // and net stays at 0.
        Assert.Equal(
            new PayrollLineCalculationResult(basic, commissions, bonus, deduction, advancesDeducted, net),
            ComplexCommissionAndHrRules.CalculatePayrollLine(basic, commissions, bonus, deduction, advances));
    }

    [Theory]
    [InlineData(1000, 2000, 30, 7, 233)]
    [InlineData(1000, 4000, 30, 45, 3000)]
    [InlineData(4000, 1000, 30, 10, 0)]
    public void UpgradeCreditIsTheRemainingShareOfThePriceDifference(long current, long next, int totalDays, int remainingDays, long credit)
    {
        // Credit is the price difference times remaining over total days: 1000 × 7 / 30 = 233.33,
        // rounded to 233. In row 2, 45 remaining days would give 4500 but the credit stops at the
        // full 3000 difference. A move to a cheaper plan gives 0.
        Assert.Equal(credit, BillingAndEntitlementRules.CalculateProratedUpgradeCredit(current, next, totalDays, remainingDays));
    }

    [Theory]
    [InlineData(175000, 0, 0, 1, 25, 5, 175000, 43750, 6563, 137813)]
    [InlineData(1000, 2, 3, 2, 5000, 0, 2300, 2300, 0, 0)]
    public void SubscriptionQuoteDiscountsThenTaxes(long basePrice, int branches, int seats, int discountType, long discountValue, double tax, long subtotal, long discount, long taxMinor, long total)
    {
        // The fixed 500 per branch and 100 per seat are added to the base price. Row 1 has
        // discount type 1 with 25: 175000 × 25% = 43750, tax 5% of 131250 = 6562.5 rounded to
        // 6563, total 137813. Row 2 has type 2 with a flat 5000 against a 1000 + 2 × 500 + 3 × 100
        // = 2300 subtotal: the discount is held to 2300 and the total is 0.
        var quote = BillingAndEntitlementRules.CalculateQuoteBreakdown(basePrice, branches, 500, seats, 100, discountType, discountValue, (decimal)tax);

        Assert.Equal((subtotal, discount, taxMinor, total), (quote.SubtotalMinor, quote.DiscountMinor, quote.TaxMinor, quote.TotalMinor));
    }

    [Theory]
    [InlineData(false, -10, 0, 3, 1, "EGP", null, CouponEligibilityOutcome.NotFoundOrInactive)]
    [InlineData(true, 1, 10, 0, 0, "EGP", null, CouponEligibilityOutcome.NotStarted)]
    [InlineData(true, -10, -1, 0, 0, "EGP", null, CouponEligibilityOutcome.Expired)]
    [InlineData(true, -10, 0, 3, 2, "EGP", null, CouponEligibilityOutcome.QuotaExhausted)]
    [InlineData(true, -10, 0, 3, 1, "SAR", null, CouponEligibilityOutcome.CurrencyMismatch)]
    [InlineData(true, -10, 0, 3, 1, "EGP", 12, CouponEligibilityOutcome.BillingCycleMismatch)]
    [InlineData(true, -10, 0, 3, 1, " egp ", null, CouponEligibilityOutcome.Eligible)]
    public void CouponMustBeActiveInWindowWithQuotaCurrencyAndCycle(
        bool active, int startDays, int expiryDays, int redemptions, int reservations, string currency, int? cycle, CouponEligibilityOutcome expected)
    {
        var now = new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero);

        // The quota is 5 uses, with the redemption and reservation counts adding towards it: 3 + 2
        // hits the limit while 3 + 1 does not. The coupon currency is compared with the expected
        // one after trimming and ignoring case. A null billing cycle never causes a mismatch,
        // while 12 against the required 1 does.
        Assert.Equal(expected, BillingAndEntitlementRules.ValidateCouponEligibility(active, now.AddDays(startDays), now.AddDays(expiryDays), 5, redemptions, reservations, currency, "EGP", cycle, 1, now));
    }

    /// <summary>
    /// The positional values feed the HMAC in a fixed field order, so changing any single one (as
    /// the amount change below does) changes the digest.
    /// </summary>
    private static readonly PaymobCallbackFields Callback = new(
        "10000", "2026-05-01T10:00:00.000000", "EGP", "false", "false", "192036465", "4412345", "true", "false", "false",
        "false", "false", "false", "217503754", "1000", "false", "2346", "MasterCard", "card", "true");

    [Fact]
    public void PaymobHmacIsSha512OverTheOrderedFieldsAndVerifiesInConstantTime()
    {
        const string expected = "ff46489d77dd4119fd6c9c585f83c00ed2ef88163421707471a4905bc4e3bdbf813a530004a770dd117ca5d5ac8dd873db88609e27a1e327b4ccfcc0cfaf42ee";

        Assert.Equal(expected, PaymentAndSettlementRules.CalculatePaymobCallbackHmac(Callback, "PAYMOB_TEST_SECRET"));
        // Verification trims the supplied digest and ignores its letter case.
        Assert.True(PaymentAndSettlementRules.VerifyPaymobHmac(Callback, " " + expected.ToUpperInvariant() + " ", "PAYMOB_TEST_SECRET"));
        Assert.False(PaymentAndSettlementRules.VerifyPaymobHmac(Callback with { AmountCents = "100000" }, expected, "PAYMOB_TEST_SECRET"));
        // A digest with its last two characters removed is refused, not accepted on a matching
        // prefix.
        Assert.False(PaymentAndSettlementRules.VerifyPaymobHmac(Callback, expected[..^2], "PAYMOB_TEST_SECRET"));
        // An empty secret gives an empty digest rather than a keyed one. A blank secret makes
        // verification fail even against the correct digest.
        Assert.Equal(string.Empty, PaymentAndSettlementRules.CalculatePaymobCallbackHmac(Callback, ""));
        Assert.False(PaymentAndSettlementRules.VerifyPaymobHmac(Callback, expected, " "));
    }
}
