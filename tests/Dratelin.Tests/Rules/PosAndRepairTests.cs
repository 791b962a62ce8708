/*
 * Tests point-of-sale pricing and settlement and the repair-order rules. These cover cart pricing
 * with discount and tax proration and price floors, split tenders, return settlement, repair work
 * transitions and status parsing, delivery eligibility, quote breakdowns and collection checks.
 * Amounts are whole minor units of a two-decimal currency. Each rule returns a result with an
 * error code and sets an out value, which the failing cases expect to be null. Inputs come from
 * small baselines (Line, SampleCart, PaidReadyOrder) that rows vary with with-expressions, so most
 * failing rows differ from a passing input in one or two fields.
 */
using Dratelin.Rules;
using Xunit;

namespace Dratelin.Tests.Rules;

public sealed class PosAndRepairTests
{
    /// <summary>
    /// The code is given padded and lower-case, and the priced cart reports it as "EGP".
    /// </summary>
    private static readonly CurrencyProfile Egp = new(" egp ", 2);
    private static readonly PriceFloorPolicy NoFloor = new(FloorSourceKind.NoFloor, null, null);

    /// <summary>
    /// Only a catalog-variant line gets a variant id, and only a service line gets a service id.
    /// Both floor policies default to NoFloor.
    /// </summary>
    private static PosCartLinePricingInput Line(
        int index, int qty, long unitPrice, PosLineKind kind = PosLineKind.CatalogVariant, bool serialized = false, string serial = "",
        QuoteDiscountKind discountKind = QuoteDiscountKind.None, decimal discount = 0m,
        PriceFloorPolicy? item = null, PriceFloorPolicy? category = null, decimal cost = 0m, long rowVersion = 1) =>
        new(index, kind, kind == PosLineKind.CatalogVariant ? Guid.Parse("0000000a-0000-0000-0000-000000000000") : null,
            kind == PosLineKind.Service ? Guid.Parse("0000000b-0000-0000-0000-000000000000") : null,
            serial, serialized, qty, unitPrice, discountKind, discount, item ?? NoFloor, category ?? NoFloor, cost, rowVersion);

    /// <summary>
    /// The lines are listed out of LineIndex order (3, 1, 2), and results keep this input order,
    /// which the per-line assertions rely on. Gross is 2 × 5000 + 3000 + 2000 = 15000, and the 10%
    /// line discount takes 1000, leaving net bases 9000, 3000 and 2000.
    /// </summary>
    private static PosCartLinePricingInput[] SampleCart(long rowVersion = 1) =>
    [
        Line(3, 2, 5000, discountKind: QuoteDiscountKind.Percentage, discount: 10m, item: new(FloorSourceKind.FixedMinor, 4200, null), rowVersion: rowVersion),
        Line(1, 1, 3000, PosLineKind.Service),
        Line(2, 1, 2000, serialized: true, serial: "IMEI-1", category: new(FloorSourceKind.MarginPercentOverCost, null, 20m), cost: 1800m),
    ];

    [Fact]
    public void CartPricingSpreadsCartDiscountAndTaxAndFlagsFloorBreaches()
    {
        var result = PosPricingAndSettlementRules.TryEvaluateCartPricing(Egp, SampleCart(), QuoteDiscountKind.FixedAmount, 1001m, 15m, out var cart);

        Assert.True(result.IsValid);
        // Net bases 9000/3000/2000; the 1001 discount floors to 643/214/143 and the tie on .5 goes to LineIndex 1.
        Assert.Equal(new long[] { 643, 215, 143 }, cart!.Lines.Select(l => l.ProratedCartDiscountMinor));
        // Tax round(12999 × 15%) = 1950 floors to 1253/417/278; the two leftover units go to the largest remainders.
        Assert.Equal(new long[] { 1254, 418, 278 }, cart.Lines.Select(l => l.LineTaxShareMinor));
        // Each value is the base minus its discount share plus its tax share, e.g. 3000 − 215 +
        // 418 = 3203. The three sum to 14949 = 12999 + 1950.
        Assert.Equal(new long[] { 9611, 3203, 2135 }, cart.Lines.Select(l => l.NetLineTaxInclusiveMinor));
        Assert.Equal((15000L, 1000L, 1001L, 12999L, 1950L, 14949L), (cart.LinesGrossMinor, cart.LinesDiscountTotalMinor, cart.CartDiscountMinor, cart.NetTaxableMinor, cart.OptionalTaxAmountMinor, cart.GrandTotalMinor));
        // Line 3: unit net 8357/2 = 4178 under the fixed 4200 floor (line floor 8400); line 2: 1857 under 18.00 × 1.2 = 2160.
        Assert.Equal(new[] { "ITEM_FIXED", "NONE", "CATEGORY_MARGIN_OVER_COST" }, cart.Lines.Select(l => l.PriceFloorSourceCode));
        // The shortfall is measured on the whole line: 8400 − 8357 = 43, not twice the unit gap of
        // 4200 − 4178 = 22. The serialized line adds 2160 − 1857 = 303, for 346 in total.
        Assert.Equal(new long[] { 43, 0, 303 }, cart.Lines.Select(l => l.FloorShortfallMinor));
        Assert.Equal(new long[] { 4178, 2785, 1857 }, cart.Lines.Select(l => l.EffectiveNetUnitPriceMinor));
        Assert.Equal((true, true, false, 346L), (cart.AnyBelowPriceFloor, cart.RequiresPriceOverride, cart.AnyMissingCostOnMarginFloor, cart.TotalFloorShortfallMinor));
        Assert.Equal("EGP", cart.Currency.CurrencyCode);
        Assert.Matches("^[0-9a-f]{64}$", cart.CartPricingFingerprint);

        // Repricing the same cart gives the same fingerprint, while changing only the row version
        // changes it, so row versions feed the fingerprint too.
        PosPricingAndSettlementRules.TryEvaluateCartPricing(Egp, SampleCart(), QuoteDiscountKind.FixedAmount, 1001m, 15m, out var again);
        PosPricingAndSettlementRules.TryEvaluateCartPricing(Egp, SampleCart(rowVersion: 2), QuoteDiscountKind.FixedAmount, 1001m, 15m, out var bumped);
        Assert.Equal(cart.CartPricingFingerprint, again!.CartPricingFingerprint);
        Assert.NotEqual(cart.CartPricingFingerprint, bumped!.CartPricingFingerprint);
    }

    /// <summary>
    /// With cost 0, the margin floor cannot be computed, so the line is not counted as below floor
    /// but is flagged, and that flag alone requires an override. The 100% cart discount shows that
    /// exactly 100 is allowed and brings the total to 0.
    /// </summary>
    [Fact]
    public void MarginFloorWithoutCostIsFlaggedForOverrideInsteadOfFailing()
    {
        var lines = new[] { Line(0, 1, 1000, item: new(FloorSourceKind.MarginPercentOverCost, null, 30m), cost: 0m) };

        var result = PosPricingAndSettlementRules.TryEvaluateCartPricing(Egp, lines, QuoteDiscountKind.Percentage, 100m, 0m, out var cart);

        Assert.True(result.IsValid);
        Assert.Equal((1000L, 0L, false), (cart!.CartDiscountMinor, cart.GrandTotalMinor, cart.AnyBelowPriceFloor));
        Assert.True(cart.Lines[0].HasMarginRuleWithMissingCost);
        Assert.True(cart.RequiresPriceOverride);
    }

    /// <summary>
    /// Each code comes from one bad input on an otherwise valid one-line cart: an empty cart, tax
    /// above 100, quantity 0, a negative price, an empty variant id, or a serialized line with
    /// quantity 2. The rest are a serial repeated across lines, a negative line discount, a fixed
    /// cart discount that is not whole minor units, one above the 1000 base, and a percentage above
    /// 100.
    /// </summary>
    [Theory]
    [InlineData("EMPTY_POS_CART")]
    [InlineData("INVALID_TAX_PERCENT")]
    [InlineData("INVALID_POS_QUANTITY")]
    [InlineData("NEGATIVE_POS_PRICE")]
    [InlineData("VARIANT_ID_REQUIRED")]
    [InlineData("SERIALIZED_LINE_REQUIRES_SINGLE_SERIAL")]
    [InlineData("DUPLICATE_SERIAL_IN_CART")]
    [InlineData("NEGATIVE_DISCOUNT")]
    [InlineData("INVALID_FIXED_DISCOUNT")]
    [InlineData("DISCOUNT_EXCEEDS_BASE")]
    [InlineData("INVALID_PERCENT_DISCOUNT")]
    public void CartPricingRejectsBadLinesAndDiscounts(string code)
    {
        var one = new[] { Line(0, 1, 1000) };
        (PosCartLinePricingInput[] lines, QuoteDiscountKind kind, decimal value, decimal tax) input = code switch
        {
            "EMPTY_POS_CART" => ([], QuoteDiscountKind.None, 0m, 0m),
            "INVALID_TAX_PERCENT" => (one, QuoteDiscountKind.None, 0m, 100.01m),
            "INVALID_POS_QUANTITY" => ([Line(0, 0, 1000)], QuoteDiscountKind.None, 0m, 0m),
            "NEGATIVE_POS_PRICE" => ([Line(0, 1, -1)], QuoteDiscountKind.None, 0m, 0m),
            "VARIANT_ID_REQUIRED" => ([Line(0, 1, 1000) with { VariantId = Guid.Empty }], QuoteDiscountKind.None, 0m, 0m),
            "SERIALIZED_LINE_REQUIRES_SINGLE_SERIAL" => ([Line(0, 2, 1000, serialized: true, serial: "S1")], QuoteDiscountKind.None, 0m, 0m),
            "DUPLICATE_SERIAL_IN_CART" => ([Line(0, 1, 1000, serialized: true, serial: "S1"), Line(1, 1, 1000, serialized: true, serial: "S1")], QuoteDiscountKind.None, 0m, 0m),
            "NEGATIVE_DISCOUNT" => ([Line(0, 1, 1000, discountKind: QuoteDiscountKind.FixedAmount, discount: -1m)], QuoteDiscountKind.None, 0m, 0m),
            "INVALID_FIXED_DISCOUNT" => (one, QuoteDiscountKind.FixedAmount, 10.5m, 0m),
            "DISCOUNT_EXCEEDS_BASE" => (one, QuoteDiscountKind.FixedAmount, 1001m, 0m),
            _ => (one, QuoteDiscountKind.Percentage, 100.5m, 0m),
        };

        var result = PosPricingAndSettlementRules.TryEvaluateCartPricing(Egp, input.lines, input.kind, input.value, input.tax, out var cart);

        // A failure carries its code and a message and leaves the cart null.
        Assert.Equal((false, code), (result.IsValid, result.ErrorCode));
        Assert.NotNull(result.MessageAr);
        Assert.Null(cart);
    }

    [Theory]
    [InlineData(1357, 1358, false)]
    [InlineData(1358, 1358, true)]
    public void MarginFloorRoundsCostTimesMarginAndEqualityComplies(long candidate, long floor, bool compliant)
    {
        // 12.345 × 100 × 1.10 = 1357.95 → 1358; the item's margin policy wins over the category's fixed one.
        var evaluation = SalePriceFloor.Evaluate(candidate, 12.345m, 2, new(FloorSourceKind.MarginPercentOverCost, null, 10m), new(FloorSourceKind.FixedMinor, 9999, null));

        // Below the floor, the price is non-compliant, may be overridden online with authorization
        // and is blocked offline. A price equal to the floor complies.
        Assert.Equal((floor, compliant, !compliant, !compliant), (evaluation.EffectiveFloorMinor, evaluation.IsCompliant, evaluation.CanOverrideOnlineWithAuthorization, evaluation.IsBlockedOffline));
    }

    [Fact]
    public void PriceFloorFallsBackToCategoryAndRejectsUnsupportedScale()
    {
        // With no item floor, the category's fixed 500 applies. Scale 5 is refused, while scale 2
        // is accepted.
        Assert.Equal(500, SalePriceFloor.Evaluate(400, 0m, 2, NoFloor, new(FloorSourceKind.FixedMinor, 500, null)).EffectiveFloorMinor);
        Assert.Throws<ArgumentOutOfRangeException>(() => SalePriceFloor.Evaluate(400, 0m, 5, NoFloor, NoFloor));
    }

    /// <summary>
    /// A total of 10000 is settled by 3000 cash, 4000 card and 3000 on receivable. The 5000 in cash
    /// handed over gives 2000 change, and only cash and card count as collected now (7000).
    /// </summary>
    [Fact]
    public void SplitTendersCombineCashCardAndReceivableWithChange()
    {
        var customer = Guid.NewGuid();
        PosSplitTenderInput[] tenders = [new(CollectionPaymentMethod.Cash, 3000, ""), new(CollectionPaymentMethod.ExternalCard, 4000, " AUTH-1 ")];

        var result = PosPricingAndSettlementRules.TryValidateSplitTenders(10000, customer, tenders, 3000, 5000, out var split);

        Assert.True(result.IsValid);
        Assert.Equal((3000L, 5000L, 2000L, 4000L, 0L, 3000L, 7000L), (split!.PaidCashMinor, split.CashTenderedMinor, split.CashChangeMinor, split.PaidExternalCardMinor, split.PaidExternalTransferMinor, split.CustomerReceivableMinor, split.TotalCollectedNowMinor));
        // The receivable amount is appended as its own tender after the given ones, and external
        // references come back trimmed.
        Assert.Equal(new[] { CollectionPaymentMethod.Cash, CollectionPaymentMethod.ExternalCard, CollectionPaymentMethod.CustomerReceivable }, split.NormalizedTenders.Select(t => t.PaymentMethod));
        Assert.Equal("AUTH-1", split.NormalizedTenders[1].ExternalReference);
    }

    /// <summary>
    /// The failing inputs are a negative total, a zero tender, a transfer with a blank reference, a
    /// negative receivable, a receivable tender whose customer is Guid.Empty, cash of 150 against a
    /// total of 100, and 99 tendered for a 100 cash portion. The mismatch row shows that tenders
    /// may not exceed the total, and change comes only from the separate tendered figure.
    /// </summary>
    [Theory]
    [InlineData("INVALID_GRAND_TOTAL")]
    [InlineData("INVALID_TENDER_AMOUNT")]
    [InlineData("EXTERNAL_REFERENCE_REQUIRED")]
    [InlineData("INVALID_RECEIVABLE_AMOUNT")]
    [InlineData("CUSTOMER_REQUIRED_FOR_RECEIVABLE")]
    [InlineData("SETTLEMENT_TOTAL_MISMATCH")]
    [InlineData("CASH_TENDERED_BELOW_CASH_PORTION")]
    public void SplitTendersRejectWhatDoesNotSettleExactly(string code)
    {
        PosSplitTenderInput Cash(long amount) => new(CollectionPaymentMethod.Cash, amount, "");
        (long total, Guid? customer, PosSplitTenderInput[] tenders, long? receivable, long? tendered) input = code switch
        {
            "INVALID_GRAND_TOTAL" => (-1, null, [], null, null),
            "INVALID_TENDER_AMOUNT" => (100, null, [Cash(0)], null, null),
            "EXTERNAL_REFERENCE_REQUIRED" => (100, null, [new(CollectionPaymentMethod.ExternalTransferOrWallet, 100, " ")], null, null),
            "INVALID_RECEIVABLE_AMOUNT" => (100, Guid.NewGuid(), [Cash(100)], -1, null),
            "CUSTOMER_REQUIRED_FOR_RECEIVABLE" => (100, Guid.Empty, [new(CollectionPaymentMethod.CustomerReceivable, 100, "")], null, null),
            "SETTLEMENT_TOTAL_MISMATCH" => (100, null, [Cash(150)], null, null),
            _ => (100, null, [Cash(100)], null, 99),
        };

        var result = PosPricingAndSettlementRules.TryValidateSplitTenders(input.total, input.customer, input.tenders, input.receivable, input.tendered, out var split);

        Assert.Equal((false, code), (result.IsValid, result.ErrorCode));
        Assert.Null(split);
    }

    /// <summary>
    /// The return first offsets the receivable, then pays for the replacement, and the remainder is
    /// refunded: 500 − 200 − 120 = 180. A replacement dearer than the return (500 against 300)
    /// leaves a new balance of 200. A card refund of 300 needs no cash in the box, a cash refund of
    /// 300 needs at least 300 there, and an explicit refund above 500 − 200 = 300 is refused.
    /// </summary>
    [Theory]
    [InlineData(500, 200, 120, CollectionPaymentMethod.Cash, 1000, null, null, 200, 120, 0, 180)]
    [InlineData(300, 0, 500, CollectionPaymentMethod.Cash, 0, null, null, 0, 300, 200, 0)]
    [InlineData(500, 200, 0, CollectionPaymentMethod.ExternalCard, 0, 300L, null, 200, 0, 0, 300)]
    [InlineData(500, 200, 0, CollectionPaymentMethod.Cash, 299, null, "INSUFFICIENT_EXPECTED_CASH_IN_BOX", 0, 0, 0, 0)]
    [InlineData(500, 200, 0, CollectionPaymentMethod.Cash, 1000, 301L, "RETURN_MUST_OFFSET_RECEIVABLE_FIRST", 0, 0, 0, 0)]
    [InlineData(0, 0, 0, CollectionPaymentMethod.Cash, 1000, null, "INVALID_RETURN_AMOUNT", 0, 0, 0, 0)]
    public void ReturnSettlementOffsetsReceivableThenReplacementThenRefunds(
        long returnTotal, long receivable, long replacement, CollectionPaymentMethod method, long cashInBox, long? explicitRefund,
        string? error, long offset, long exchange, long newBalance, long refund)
    {
        var result = PosPricingAndSettlementRules.TryEvaluateReturnSettlement(returnTotal, receivable, replacement, method, cashInBox, explicitRefund, out var settlement);

        Assert.Equal(error, result.ErrorCode);
        if (error is null)
        {
            // The whole evaluation record is compared, with the return total echoed first.
            Assert.Equal(new PosReturnSettlementEvaluation(returnTotal, offset, exchange, newBalance, refund), settlement);
        }
    }

    /// <summary>
    /// Closed or cancelled orders are locked, and cancelling must go through its own operation.
    /// Staying in the same status is refused, and a restricting template must list the target.
    /// Rejected orders cannot be marked ready. Moving from Received straight to InRepair needs the
    /// simplified workflow, WaitingParts demands a reason, and a reason two characters long after
    /// trimming is refused for Unrepairable.
    /// </summary>
    [Theory]
    [InlineData(RepairWorkStatus.Received, RepairCustodyStatus.InBranch, RepairWorkStatus.Inspecting, false, false, null, null, false)]
    [InlineData(RepairWorkStatus.Received, RepairCustodyStatus.InBranch, RepairWorkStatus.InRepair, true, false, null, null, false)]
    [InlineData(RepairWorkStatus.InRepair, RepairCustodyStatus.InBranch, RepairWorkStatus.WaitingParts, false, false, "القطعة غير متوفرة", null, true)]
    [InlineData(RepairWorkStatus.Received, RepairCustodyStatus.DeliveredRepaired, RepairWorkStatus.Inspecting, false, false, null, "ORDER_CLOSED_LOCKED", false)]
    [InlineData(RepairWorkStatus.Cancelled, RepairCustodyStatus.InBranch, RepairWorkStatus.Inspecting, false, false, null, "ORDER_CANCELLED", false)]
    [InlineData(RepairWorkStatus.Inspecting, RepairCustodyStatus.InBranch, RepairWorkStatus.Cancelled, false, false, null, "USE_CANCEL_OPERATION", false)]
    [InlineData(RepairWorkStatus.Inspecting, RepairCustodyStatus.InBranch, RepairWorkStatus.Inspecting, false, false, null, "SAME_WORK_STATUS", false)]
    [InlineData(RepairWorkStatus.Inspecting, RepairCustodyStatus.InBranch, RepairWorkStatus.WaitingParts, false, true, null, "WORK_STATUS_NOT_ENABLED_IN_TEMPLATE", false)]
    [InlineData(RepairWorkStatus.QuoteRejected, RepairCustodyStatus.InBranch, RepairWorkStatus.ReadyForPickup, false, false, "سبب", "CANNOT_MARK_REJECTED_OR_UNREPAIRABLE_READY", false)]
    [InlineData(RepairWorkStatus.Received, RepairCustodyStatus.InBranch, RepairWorkStatus.InRepair, false, false, null, "EXTENDED_WORKFLOW_REQUIRES_INSPECTION_OR_REPAIR", false)]
    [InlineData(RepairWorkStatus.InRepair, RepairCustodyStatus.InBranch, RepairWorkStatus.WaitingParts, false, false, null, "TRANSITION_REASON_REQUIRED", true)]
    [InlineData(RepairWorkStatus.Inspecting, RepairCustodyStatus.InBranch, RepairWorkStatus.Unrepairable, false, false, " ab ", "TRANSITION_REASON_REQUIRED", false)]
    public void WorkTransitionsFollowLocksTemplateStagesAndReasons(
        RepairWorkStatus current, RepairCustodyStatus custody, RepairWorkStatus target, bool simplified, bool restrictedTemplate,
        string? reason, string? error, bool requiresReason)
    {
        // A null template adds no restriction; this one enables only InRepair.
        IReadOnlySet<RepairWorkStatus>? template = restrictedTemplate ? new HashSet<RepairWorkStatus> { RepairWorkStatus.InRepair } : null;

        var result = RepairStateRules.ValidateWorkTransition(current, custody, false, target, simplified, template, reason);

        Assert.Equal((error is null, error, requiresReason), (result.IsAllowed, result.ErrorCode, result.RequiresReasonAr));
    }

    /// <summary>
    /// Parsing trims, ignores case and reads hyphenated names. An unknown code returns false with
    /// the enum default, Received or InBranch.
    /// </summary>
    [Fact]
    public void StatusCodesParseWithAliasesAndFallBackToZero()
    {
        Assert.True(RepairStateRules.TryParseWorkStatus(" ready-for-pickup ", out var ready));
        Assert.Equal(RepairWorkStatus.ReadyForPickup, ready);
        Assert.False(RepairStateRules.TryParseWorkStatus("ARCHIVED", out var unknownWork));
        Assert.Equal(RepairWorkStatus.Received, unknownWork);
        Assert.True(RepairStateRules.TryParseCustodyStatus("in-transit-between-branches", out var transit));
        Assert.Equal(RepairCustodyStatus.InTransitBetweenBranches, transit);
        Assert.False(RepairStateRules.TryParseCustodyStatus("LOST", out var unknownCustody));
        Assert.Equal(RepairCustodyStatus.InBranch, unknownCustody);
    }

    /// <summary>
    /// The baseline is ready for pickup, in the branch, paid 1000 against 1000 with nothing
    /// pending, holds its original receipt and grants the delivery permissions the failing rows
    /// later withdraw.
    /// </summary>
    private static readonly DeliveryValidationInput PaidReadyOrder = new(
        RepairWorkStatus.ReadyForPickup, RepairCustodyStatus.InBranch, false, null,
        1000, 1000, 0, false, true, false, true, true, true, true, null, null, null, null);

    /// <summary>
    /// Paying 700 of 1000, giving a reason for the due balance and providing ID-based proof instead
    /// of the receipt makes delivery valid, with 300 reported as due. An unrepairable order instead
    /// exits as ReturnedUnrepaired, releases no repaired unit and requires the passcode purge.
    /// </summary>
    [Fact]
    public void DeliveryWithBalanceDueAndAlternativeProofReleasesTheRepairedUnit()
    {
        var input = PaidReadyOrder with
        {
            NetConfirmedPaidMinor = 700, HasOriginalReceipt = false, DueBalanceApprovalReasonAr = "عميل دائم",
            RecipientName = "أحمد", VerificationMethod = "بطاقة هوية", VerificationReference = "1029384756",
        };

        var result = RepairStateRules.ValidateDeliveryEligibility(input);

        Assert.Equal(
            new DeliveryValidationResult(true, false, RepairCustodyStatus.DeliveredRepaired, 300, 0, true, true, true, true),
            result);

        var unrepaired = RepairStateRules.ValidateDeliveryEligibility(PaidReadyOrder with { CurrentWorkStatus = RepairWorkStatus.Unrepairable });
        Assert.Equal((true, RepairCustodyStatus.ReturnedUnrepaired, false, true), (unrepaired.IsValid, unrepaired.DerivedExitCustody, unrepaired.WillReleaseRepairedUnit, unrepaired.RequiresAutomaticPasscodePurge));
    }

    /// <summary>
    /// Each row changes the baseline, the balance-due variant or the no-receipt variant. Offline
    /// execution blocks both balance-due and receipt-less delivery with ONLINE_EXECUTION_REQUIRED,
    /// so the offline-without-receipt row expects that code. A padded two-letter reason counts as
    /// missing, and paying 1200 of 1000 leaves 200 of unsettled credit.
    /// </summary>
    [Theory]
    [InlineData("DELIVER_PERMISSION_REQUIRED", true)]
    [InlineData("ORDER_ALREADY_DELIVERED", false)]
    [InlineData("CUSTODY_WITH_EXTERNAL_VENDOR", false)]
    [InlineData("CUSTODY_IN_TRANSIT", false)]
    [InlineData("WORK_STATUS_NOT_READY_FOR_EXIT", false)]
    [InlineData("EXIT_CUSTODY_MISMATCH", false)]
    [InlineData("UNRETURNED_ISSUED_PARTS_BLOCK", false)]
    [InlineData("PENDING_LOCAL_PAYMENTS_EXIST", false)]
    [InlineData("UNSETTLED_DEPOSIT_CREDIT", false)]
    [InlineData("ONLINE_EXECUTION_REQUIRED", false)]
    [InlineData("DELIVER_DUE_PERMISSION_REQUIRED", true)]
    [InlineData("BRANCH_POLICY_DISALLOWS_BALANCE_DUE_DELIVERY", false)]
    [InlineData("DUE_BALANCE_REASON_REQUIRED", false)]
    [InlineData("offline-without-receipt", false)]
    [InlineData("DELIVER_PROOF_PERMISSION_REQUIRED", true)]
    [InlineData("ALTERNATIVE_PROOF_INCOMPLETE", false)]
    public void DeliveryIsBlockedUntilCustodyPaymentsAndProofAllowIt(string code, bool permissionBlocker)
    {
        var due = PaidReadyOrder with { NetConfirmedPaidMinor = 700, DueBalanceApprovalReasonAr = "عميل دائم" };
        var noReceipt = PaidReadyOrder with { HasOriginalReceipt = false, RecipientName = "أحمد", VerificationMethod = "هوية", VerificationReference = "123" };
        var input = code switch
        {
            "DELIVER_PERMISSION_REQUIRED" => PaidReadyOrder with { ActorHasDeliverPermission = false },
            "ORDER_ALREADY_DELIVERED" => PaidReadyOrder with { CurrentCustodyStatus = RepairCustodyStatus.DeliveredRepaired },
            "CUSTODY_WITH_EXTERNAL_VENDOR" => PaidReadyOrder with { CurrentCustodyStatus = RepairCustodyStatus.WithExternalVendor },
            "CUSTODY_IN_TRANSIT" => PaidReadyOrder with { CurrentCustodyStatus = RepairCustodyStatus.InTransitBetweenBranches },
            "WORK_STATUS_NOT_READY_FOR_EXIT" => PaidReadyOrder with { CurrentWorkStatus = RepairWorkStatus.InRepair },
            "EXIT_CUSTODY_MISMATCH" => PaidReadyOrder with { RequestedExitCustody = RepairCustodyStatus.ReturnedUnrepaired },
            "UNRETURNED_ISSUED_PARTS_BLOCK" => PaidReadyOrder with { CurrentWorkStatus = RepairWorkStatus.QuoteRejected, HasUnreturnedIssuedParts = true },
            "PENDING_LOCAL_PAYMENTS_EXIST" => PaidReadyOrder with { PendingLocalAmountMinor = 50 },
            "UNSETTLED_DEPOSIT_CREDIT" => PaidReadyOrder with { NetConfirmedPaidMinor = 1200 },
            "ONLINE_EXECUTION_REQUIRED" => due with { IsOfflineExecution = true },
            "DELIVER_DUE_PERMISSION_REQUIRED" => due with { ActorHasDeliverWithDuePermission = false },
            "BRANCH_POLICY_DISALLOWS_BALANCE_DUE_DELIVERY" => due with { BranchAllowsDeliveryWithBalanceDue = false },
            "DUE_BALANCE_REASON_REQUIRED" => due with { DueBalanceApprovalReasonAr = " ok " },
            "offline-without-receipt" => noReceipt with { IsOfflineExecution = true },
            "DELIVER_PROOF_PERMISSION_REQUIRED" => noReceipt with { ActorHasDeliverWithProofPermission = false },
            _ => noReceipt with { VerificationReference = " " },
        };

        var result = RepairStateRules.ValidateDeliveryEligibility(input);

        Assert.False(result.IsValid);
        Assert.Equal(code == "offline-without-receipt" ? "ONLINE_EXECUTION_REQUIRED" : code, result.ErrorCode);
        // Only the three permission codes are flagged as permission blockers, and each refusal
        // keeps custody InBranch without a purge.
        Assert.Equal(permissionBlocker, result.IsPermissionBlocker);
        Assert.Equal((RepairCustodyStatus.InBranch, false), (result.DerivedExitCustody, result.RequiresAutomaticPasscodePurge));
        Assert.Equal(code == "UNSETTLED_DEPOSIT_CREDIT" ? 200 : 0, result.UnsettledCreditMinor);
    }

    [Fact]
    public void QuoteBreakdownTaxesTheDiscountedLaborAndParts()
    {
        // The first two amounts, 6000 and 4000, make the 10000 subtotal. A 10% discount leaves
        // 9000, and 15% tax on that is 1350, for a net total of 10350.
        var result = RepairFinanceRules.TryCalculateQuoteBreakdown(Egp, 6000, 4000, 2500, 500, QuoteDiscountKind.Percentage, 10m, 15m, out var quote);

        Assert.True(result.IsValid);
        Assert.Equal(
            new CalculatedQuoteBreakdown(Egp, 6000, 4000, 2500, 500, QuoteDiscountKind.Percentage, 10m, 10000, 1000, 9000, 15m, 1350, 10350, 11350),
            quote);

        // With no discount kind, the 25 is ignored and stored as 0. Tax of 15% on 1999 is 299.85,
        // rounded to 300, giving 2299.
        RepairFinanceRules.TryCalculateQuoteBreakdown(Egp, 1999, 0, 0, 0, QuoteDiscountKind.None, 25m, 15m, out var noDiscount);
        Assert.Equal((0m, 0L, 300L, 2299L), (noDiscount!.DiscountInputValue, noDiscount.DiscountAmountMinor, noDiscount.TaxAmountMinor, noDiscount.NetTotalAmountMinor));
    }

    /// <summary>
    /// Fixed discounts must be whole minor units (150.5 fails) and may not exceed the 1000
    /// subtotal. Percentages and tax may not exceed 100.
    /// </summary>
    [Theory]
    [InlineData(-1, QuoteDiscountKind.None, 0, 0, "NEGATIVE_LABOR_AMOUNT")]
    [InlineData(1000, QuoteDiscountKind.None, 0, 101, "INVALID_OPTIONAL_TAX_PERCENT")]
    [InlineData(1000, QuoteDiscountKind.FixedAmount, 150.5, 0, "INVALID_FIXED_DISCOUNT")]
    [InlineData(1000, QuoteDiscountKind.Percentage, 100.1, 0, "INVALID_PERCENTAGE_DISCOUNT")]
    [InlineData(1000, QuoteDiscountKind.FixedAmount, 1001, 0, "DISCOUNT_EXCEEDS_QUOTE_SUBTOTAL")]
    public void QuoteBreakdownRejectsNegativeAmountsAndOutOfRangeDiscounts(long labor, QuoteDiscountKind kind, double discount, double tax, string code)
    {
        var result = RepairFinanceRules.TryCalculateQuoteBreakdown(Egp, labor, 0, 0, 0, kind, (decimal)discount, (decimal)tax, out var quote);

        Assert.Equal((false, code), (result.IsValid, result.ErrorCode));
        Assert.Null(quote);
    }

    /// <summary>
    /// A deposit may not be taken on receivable, and card payments need a non-blank reference. A
    /// receivable that is not a deposit passes without one.
    /// </summary>
    [Theory]
    [InlineData(CollectionPaymentMethod.CustomerReceivable, null, true, "DEPOSIT_CANNOT_BE_RECEIVABLE")]
    [InlineData(CollectionPaymentMethod.ExternalCard, " ", false, "EXTERNAL_PAYMENT_REFERENCE_REQUIRED")]
    [InlineData(CollectionPaymentMethod.ExternalCard, "REF-9", true, null)]
    [InlineData(CollectionPaymentMethod.CustomerReceivable, null, false, null)]
    public void CollectionMethodNeedsAReferenceForExternalMoneyAndNoReceivableDeposit(CollectionPaymentMethod method, string? reference, bool deposit, string? code)
    {
        Assert.Equal(code, RepairFinanceRules.ValidateCollectionMethodInput(method, reference, deposit).ErrorCode);
    }

    /// <summary>
    /// A later collection must be positive and needs an open balance. It may equal that balance but
    /// not exceed it.
    /// </summary>
    [Theory]
    [InlineData(0, 100, "NON_POSITIVE_RECEIPT_AMOUNT")]
    [InlineData(50, 0, "ORDER_BALANCE_ALREADY_SETTLED")]
    [InlineData(101, 100, "OVERPAYMENT_EXCEEDS_BALANCE_DUE")]
    [InlineData(100, 100, null)]
    public void SubsequentCollectionMayNotExceedTheBalanceDue(long amount, long due, string? code)
    {
        Assert.Equal(code, RepairFinanceRules.ValidateSubsequentOrderCollection(amount, due).ErrorCode);
    }
}
