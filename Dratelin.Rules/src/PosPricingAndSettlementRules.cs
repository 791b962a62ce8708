/*
 * Prices a POS cart, checks a split payment against a bill total and settles a return, all in
 * integer minor units, and maps line kinds, return conditions, correction kinds and sale statuses
 * to codes and Arabic labels. Cart pricing works in two passes. The first builds each line's
 * gross, line discount and net base. The second applies the cart discount and tax to the cart and
 * spreads both over the lines with DistributeProRata, then checks each line against its price
 * floor and hashes the outcome into a fingerprint. Every method is static and shares no state.
 * Rule failures come back as a failed FinanceRuleValidationResult with a null out value, while
 * checked arithmetic overflow throws instead.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules;

/// <summary>
/// Pure Finance rules for the POS counter:
/// server-side cart pricing with pro-rata discount and tax distribution, pricing-floor evaluation,
/// split-tender / mixed-settlement validation, return settlement that offsets the open receivable first,
/// and code / Arabic label mapping for line kinds, return conditions, correction kinds and sale statuses.
/// Zero Database / UI / Razor / imperative I/O dependency.
/// </summary>
public static class PosPricingAndSettlementRules
{
    /// <summary>
    /// Canonical line-kind codes written by ToCode and accepted by TryParseLineKind; the parser
    /// also takes a few aliases.
    /// </summary>
    public const string LineKindCatalogVariantCode = "CATALOG_VARIANT";
    public const string LineKindServiceCode = "SERVICE";

    /// <summary>
    /// Canonical return-condition codes; TryParseReturnCondition also accepts the shorter aliases
    /// "QUARANTINE" and "DEFECTIVE".
    /// </summary>
    public const string ReturnConditionSellableCode = "SELLABLE";
    public const string ReturnConditionQuarantineCode = "DEFECTIVE_QUARANTINE";

    /// <summary>
    /// Canonical correction-kind codes; the parser also accepts "VOID", "REVERSAL" and "NOTE".
    /// </summary>
    public const string CorrectionKindVoidReversalCode = "FULL_VOID_REVERSAL";
    public const string CorrectionKindAuditNoteCode = "AUDIT_NOTE_AMENDMENT";

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " item " parses as CatalogVariant.
    /// Unknown codes return false with kind left at CatalogVariant.
    /// </summary>
    public static bool TryParseLineKind(string? code, out PosLineKind kind)
    {
        kind = PosLineKind.CatalogVariant;
        // Unlike the return-condition and correction-kind parsers, a blank line-kind code is a
        // failure rather than a default.
        if (string.IsNullOrWhiteSpace(code)) return false;
        switch (code.Trim().ToUpperInvariant())
        {
            case LineKindCatalogVariantCode:
            case "ITEM":
            case "VARIANT":
                kind = PosLineKind.CatalogVariant;
                return true;
            case LineKindServiceCode:
                kind = PosLineKind.Service;
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Any enum value outside the two named kinds falls back to the catalog-variant code, so ToCode
    /// never throws.
    /// </summary>
    public static string ToCode(PosLineKind kind) => kind switch
    {
        PosLineKind.CatalogVariant => LineKindCatalogVariantCode,
        PosLineKind.Service => LineKindServiceCode,
        _ => LineKindCatalogVariantCode,
    };

    /// <summary>
    /// The label follows the same fallback as ToCode, so an unnamed kind shows the catalog-variant
    /// label.
    /// </summary>
    public static string ToArabicLabel(PosLineKind kind) => kind switch
    {
        PosLineKind.CatalogVariant => "صنف مخزني",
        PosLineKind.Service => "خدمة سريعة",
        _ => "صنف مخزني",
    };

    /// <summary>
    /// A null or blank code succeeds as Sellable. Only a non-blank code that matches no alias
    /// returns false.
    /// </summary>
    public static bool TryParseReturnCondition(string? code, out PosReturnUnitCondition condition)
    {
        condition = PosReturnUnitCondition.Sellable;
        if (string.IsNullOrWhiteSpace(code)) return true;
        switch (code.Trim().ToUpperInvariant())
        {
            case ReturnConditionSellableCode:
                condition = PosReturnUnitCondition.Sellable;
                return true;
            case ReturnConditionQuarantineCode:
            case "QUARANTINE":
            case "DEFECTIVE":
                condition = PosReturnUnitCondition.DefectiveQuarantine;
                return true;
            default: return false;
        }
    }

    public static string ToCode(PosReturnUnitCondition condition) => condition switch
    {
        PosReturnUnitCondition.Sellable => ReturnConditionSellableCode,
        PosReturnUnitCondition.DefectiveQuarantine => ReturnConditionQuarantineCode,
        _ => ReturnConditionSellableCode,
    };

    public static string ToArabicLabel(PosReturnUnitCondition condition) => condition switch
    {
        PosReturnUnitCondition.Sellable => "سليم صالح لإعادة البيع",
        PosReturnUnitCondition.DefectiveQuarantine => "تالف أو للفحص والمراجعة",
        _ => "سليم صالح لإعادة البيع",
    };

    /// <summary>
    /// A null or blank code succeeds as FullVoidReversal. "VOID" and "REVERSAL" both map to
    /// FullVoidReversal, and "NOTE" maps to AuditNoteAmendment.
    /// </summary>
    public static bool TryParseCorrectionKind(string? code, out PosCorrectionKind kind)
    {
        kind = PosCorrectionKind.FullVoidReversal;
        if (string.IsNullOrWhiteSpace(code)) return true;
        switch (code.Trim().ToUpperInvariant())
        {
            case CorrectionKindVoidReversalCode:
            case "VOID":
            case "REVERSAL":
                kind = PosCorrectionKind.FullVoidReversal;
                return true;
            case CorrectionKindAuditNoteCode:
            case "NOTE":
                kind = PosCorrectionKind.AuditNoteAmendment;
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Sale statuses have codes and labels here but no parser, and unknown values fall back to
    /// "CONFIRMED".
    /// </summary>
    public static string ToCode(PosSaleLifecycleStatus status) => status switch
    {
        PosSaleLifecycleStatus.Confirmed => "CONFIRMED",
        PosSaleLifecycleStatus.PartiallyReturned => "PARTIALLY_RETURNED",
        PosSaleLifecycleStatus.Returned => "RETURNED",
        PosSaleLifecycleStatus.VoidedByCorrection => "VOIDED_BY_CORRECTION",
        _ => "CONFIRMED",
    };

    public static string ToArabicLabel(PosSaleLifecycleStatus status) => status switch
    {
        PosSaleLifecycleStatus.Confirmed => "مؤكدة",
        PosSaleLifecycleStatus.PartiallyReturned => "مرتجع جزئي",
        PosSaleLifecycleStatus.Returned => "مرتجعة بالكامل",
        PosSaleLifecycleStatus.VoidedByCorrection => "ملغاة بقيد تصحيح عكسي",
        _ => "مؤكدة",
    };

    /// <summary>
    /// Pure server-side pricing of an entire POS cart. Pass 1 computes per-line
    /// gross / per-line discount / net base. Pass 2 computes the cart discount on the SUM of line
    /// net bases and the optional tax on the amount left after the cart discount, and distributes
    /// BOTH across lines via deterministic Largest-Remainder pro-rata in integer minor units.
    /// Pricing-floor evaluation uses SalePriceFloor with caller-supplied floor policies.
    /// Returns a deterministic SHA256 fingerprint bound to the currency, discount and tax inputs and line set.
    /// </summary>
    public static FinanceRuleValidationResult TryEvaluateCartPricing(
        CurrencyProfile currency,
        IReadOnlyList<PosCartLinePricingInput> lines,
        QuoteDiscountKind cartDiscountKind,
        decimal cartDiscountInputValue,
        decimal optionalTaxPercent,
        out PosCalculatedCartBreakdown? breakdown)
    {
        // A null currency throws, while every other bad input is reported through a failed result.
        ArgumentNullException.ThrowIfNull(currency);
        breakdown = null;

        if (lines is null || lines.Count == 0)
            return FinanceRuleValidationResult.Fail(
                "EMPTY_POS_CART",
                "لا يمكن تسعير أو تأكيد فاتورة بيع بدون بنود.");

        // Both bounds are inclusive, so 0% gives zero tax and 100% doubles the base after the cart
        // discount.
        if (optionalTaxPercent < 0m || optionalTaxPercent > 100m)
            return FinanceRuleValidationResult.Fail("INVALID_TAX_PERCENT", "نسبة الضريبة الاختيارية يجب أن تكون بين 0% و100%.");

        // Ordinal comparison means serials that differ only in letter case count as distinct. Only
        // serialized catalog-variant lines are checked.
        var seenSerials = new HashSet<string>(StringComparer.Ordinal);
        long sumLine = 0L, sumLineDiscount = 0L, sumCartBase = 0L;
        // Keeps each line's first-pass figures in input order; the index i into this list is also
        // the index into both pro-rata result arrays.
        var lineWork = new List<(PosCartLinePricingInput Input, long Gross, long LineDiscount, long NetBase)>(lines.Count);

        foreach (var line in lines)
        {
            if (line.Quantity <= 0)
                return FinanceRuleValidationResult.Fail("INVALID_POS_QUANTITY", "الكمية في فاتورة البيع يجب أن تكون رقماً صحيحاً أكبر من الصفر.");
            if (line.UnitListPriceMinor < 0)
                return FinanceRuleValidationResult.Fail("NEGATIVE_POS_PRICE", "سعر البيع للوحدة لا يمكن أن يكون سالباً.");

            // Service lines skip the variant and serial checks entirely.
            if (line.LineKind == PosLineKind.CatalogVariant)
            {
                if (line.VariantId is null || line.VariantId.Value == Guid.Empty)
                    return FinanceRuleValidationResult.Fail("VARIANT_ID_REQUIRED", "يجب تحديد الصنف المخزني لبند البيع.");
                if (line.IsSerialized)
                {
                    if (line.Quantity != 1 || string.IsNullOrWhiteSpace(line.NormalizedSerial))
                        return FinanceRuleValidationResult.Fail("SERIALIZED_LINE_REQUIRES_SINGLE_SERIAL", "الصنف المتتبع برقم تسلسلي يتطلب كمية 1 ورقماً تسلسلياً محدداً.");
                    if (!seenSerials.Add(line.NormalizedSerial))
                        return FinanceRuleValidationResult.Fail("DUPLICATE_SERIAL_IN_CART", $"الرقم التسلسلي «{line.NormalizedSerial}» مكرر داخل نفس السلة.");
                }
            }

            // Gross is unit price times quantity, for example 250 × 4 = 1000. Overflow throws
            // OverflowException instead of returning a failed result.
            long gross = checked(line.UnitListPriceMinor * line.Quantity);
            // The line discount is capped by this line's own gross. A fixed discount above it
            // fails, and a percentage is clamped to it.
            var lineDisc = TryComputeDiscountMinor(gross, line.LineDiscountKind, line.LineDiscountInputValue, out long lineDiscMinor);
            if (!lineDisc.IsValid) return lineDisc;

            long netBase = checked(gross - lineDiscMinor);
            sumLine = checked(sumLine + gross);
            sumLineDiscount = checked(sumLineDiscount + lineDiscMinor);
            sumCartBase = checked(sumCartBase + netBase);
            lineWork.Add((line, gross, lineDiscMinor, netBase));
        }

        // The cart discount is taken from the sum of the line net bases, so it comes after the
        // line discounts and never exceeds their total.
        var cartDisc = TryComputeDiscountMinor(sumCartBase, cartDiscountKind, cartDiscountInputValue, out long cartDiscMinor);
        if (!cartDisc.IsValid) return cartDisc;

        // Each line's share of the cart discount is weighted by its net base, and the shares
        // always add up exactly to cartDiscMinor.
        var proratedDiscShare = DistributeProRata(cartDiscMinor, lineWork.Select(x => (x.Input.LineIndex, x.NetBase)).ToArray());

        long baseAfterCartDiscount = checked(sumCartBase - cartDiscMinor);

        // Tax is charged on the amount after the cart discount and rounded half away from zero.
        // For example, 1005 at 5% gives 50.25, which rounds to 50, and 1010 at 5% gives 50.5,
        // which rounds to 51.
        long taxAmount = (long)Math.Round(baseAfterCartDiscount * (optionalTaxPercent / 100m), 0, MidpointRounding.AwayFromZero);
        var taxWeights = new List<(int LineIndex, long Weight)>(lineWork.Count);
        // Tax weights are each line's net after its cart-discount share, so a line that ends at
        // zero gets no tax.
        for (int i = 0; i < lineWork.Count; i++)
            taxWeights.Add((lineWork[i].Input.LineIndex, checked(lineWork[i].NetBase - proratedDiscShare[i])));
        var proratedTaxShare = DistributeProRata(taxAmount, taxWeights);

        // The grand total equals the sum of the lines' grand totals, because both pro-rata
        // distributions add up exactly.
        long cartGrandTotal = checked(baseAfterCartDiscount + taxAmount);

        var lineBreakdowns = new List<PosCalculatedLineBreakdown>(lineWork.Count);
        bool anyFloorBreach = false, anyMarginUndefined = false;
        long shortageTotal = 0L;

        for (int i = 0; i < lineWork.Count; i++)
        {
            var (input, gross, lineDiscMinor, netBase) = lineWork[i];
            long proratedShare = proratedDiscShare[i];
            long netAfter = checked(netBase - proratedShare);
            long taxShare = proratedTaxShare[i];
            long lineGrandTotal = checked(netAfter + taxShare);
            // Integer division truncates. A net of 1000 over quantity 3 gives a unit net of 333,
            // and the line floor below is the unit floor times 3.
            long unitNet = netAfter / input.Quantity;

            // The item policy wins unless it is NoFloor, in which case the category policy
            // applies. ResolveFloorSourceCode follows the same precedence for the reported code.
            var effectiveFloorPolicy = input.ItemFloorPolicy.Kind != FloorSourceKind.NoFloor ? input.ItemFloorPolicy : input.CategoryFloorPolicy;
            string floorSourceCode = ResolveFloorSourceCode(input.ItemFloorPolicy, input.CategoryFloorPolicy);
            // Unit cost is converted to major units for SalePriceFloor.Evaluate, which receives
            // both policies and the currency scale.
            decimal costMajor = MajorDecimalFromMinorDecimal(input.UnitCostMinorForFloor, currency.MinorUnitScale);
            var floorEval = SalePriceFloor.Evaluate(unitNet, costMajor, currency.MinorUnitScale, input.ItemFloorPolicy, input.CategoryFloorPolicy);
            long effectiveFloorLineMinor = checked(floorEval.EffectiveFloorMinor * input.Quantity);
            // The breach test compares the full line net against the unit floor times quantity, so
            // a truncated unit net by itself cannot cause a breach.
            bool breached = netAfter < effectiveFloorLineMinor;
            long shortage = breached ? checked(effectiveFloorLineMinor - netAfter) : 0L;
            // Flags margin-over-cost floors whose cost is zero or negative, where a margin over
            // cost cannot be computed. Such a line counts toward anyFloorAffected even when it has
            // no breach.
            bool marginUndefined = effectiveFloorPolicy.Kind == FloorSourceKind.MarginPercentOverCost && input.UnitCostMinorForFloor <= 0m;

            if (breached) { anyFloorBreach = true; shortageTotal = checked(shortageTotal + shortage); }
            if (marginUndefined) anyMarginUndefined = true;

            lineBreakdowns.Add(new PosCalculatedLineBreakdown(
                input.LineIndex, input.LineKind, input.VariantId, input.ServiceTypeId, input.NormalizedSerial,
                input.Quantity, input.UnitListPriceMinor, gross, input.LineDiscountKind, input.LineDiscountInputValue,
                lineDiscMinor, netBase, proratedShare, netAfter, taxShare, lineGrandTotal, unitNet,
                floorEval.EffectiveFloorMinor, effectiveFloorLineMinor, floorSourceCode, breached, marginUndefined, shortage,
                input.VariantRowVersion));
        }

        // anyDiscount looks only at line and cart discounts, and anyFloorAffected combines
        // breaches with undefined margins.
        bool anyDiscount = sumLineDiscount > 0L || cartDiscMinor > 0L;
        bool anyFloorAffected = anyFloorBreach || anyMarginUndefined;

        // The fingerprint is taken over the finished line breakdowns, so it reflects the computed
        // prorations and floors, not only the raw inputs.
        string fingerprint = ComputeCartFingerprint(currency, cartDiscountKind, cartDiscountInputValue, cartDiscMinor, optionalTaxPercent, taxAmount, cartGrandTotal, lineBreakdowns);

        breakdown = new PosCalculatedCartBreakdown(
            currency, sumLine, sumLineDiscount, cartDiscountKind, cartDiscountInputValue, cartDiscMinor,
            baseAfterCartDiscount, optionalTaxPercent, taxAmount, cartGrandTotal,
            anyDiscount, anyFloorBreach, anyMarginUndefined, anyFloorAffected, shortageTotal,
            fingerprint, lineBreakdowns);

        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// Checks that all tenders plus any on-account amount add up exactly to the bill total, and
    /// works out the cash change. Change comes only from the cash portion: a total of 1000 paid as
    /// 300 cash and 700 card, with 500 handed over, gives 200 change.
    /// </summary>
    public static FinanceRuleValidationResult TryValidateSplitTenders(
        long grandTotalMinor,
        Guid? customerId,
        IReadOnlyList<PosSplitTenderInput>? tenders,
        long? explicitCustomerReceivableMinor,
        long? cashTenderedByCustomerMinor,
        out PosSplitTenderEvaluation? evaluation)
    {
        evaluation = null;
        if (grandTotalMinor < 0)
            return FinanceRuleValidationResult.Fail("INVALID_GRAND_TOTAL", "إجمالي الفاتورة لا يمكن أن يكون سالباً.");

        long physicalCash = 0L, card = 0L, transfer = 0L, receivableFromTenders = 0L;
        var normalizedTenders = new List<(CollectionPaymentMethod Method, long Amount, bool IsCash, string? Ref)>();

        // A null tender list is allowed, so a zero total, or one covered wholly by the explicit
        // receivable, can pass with no tenders.
        if (tenders is not null)
        {
            foreach (var tender in tenders)
            {
                // Each tender must be strictly positive; split amounts are never netted against
                // each other.
                if (tender.AmountMinor <= 0L)
                    return FinanceRuleValidationResult.Fail("INVALID_TENDER_AMOUNT", "مبلغ كل وسيلة سداد يجب أن يكون أكبر من الصفر.");
                if (RepairFinanceRules.RequiresExternalReference(tender.PaymentMethod) && string.IsNullOrWhiteSpace(tender.ExternalReference))
                    return FinanceRuleValidationResult.Fail("EXTERNAL_REFERENCE_REQUIRED", "رقم المرجع الخارجي إلزامي لعمليات البطاقة أو التحويل أو المحفظة الإلكترونية.");

                // The reference is trimmed and stored only when present, while the requirement
                // check above relies on RepairFinanceRules.RequiresExternalReference for the
                // method.
                var extRef = string.IsNullOrWhiteSpace(tender.ExternalReference) ? null : tender.ExternalReference.Trim();
                switch (tender.PaymentMethod)
                {
                    case CollectionPaymentMethod.Cash: physicalCash = checked(physicalCash + tender.AmountMinor); break;
                    case CollectionPaymentMethod.ExternalCard: card = checked(card + tender.AmountMinor); break;
                    case CollectionPaymentMethod.ExternalTransferOrWallet: transfer = checked(transfer + tender.AmountMinor); break;
                    case CollectionPaymentMethod.CustomerReceivable: receivableFromTenders = checked(receivableFromTenders + tender.AmountMinor); break;
                    default: return FinanceRuleValidationResult.Fail("UNSUPPORTED_PAYMENT_METHOD", "وسيلة السداد المحددة غير مدعومة.");
                }
                // The cash flag in each normalized entry comes from
                // RepairFinanceRules.AffectsPhysicalDrawerCash, not from the switch above.
                normalizedTenders.Add((tender.PaymentMethod, tender.AmountMinor, RepairFinanceRules.AffectsPhysicalDrawerCash(tender.PaymentMethod), extRef));
            }
        }

        // A null explicit receivable counts as zero. A positive one is added as an extra
        // CustomerReceivable entry with no reference and no cash flag.
        long receivableExplicit = explicitCustomerReceivableMinor ?? 0L;
        if (receivableExplicit < 0)
            return FinanceRuleValidationResult.Fail("INVALID_RECEIVABLE_AMOUNT", "مبلغ الذمة الآجلة لا يمكن أن يكون سالباً.");
        if (receivableExplicit > 0)
            normalizedTenders.Add((CollectionPaymentMethod.CustomerReceivable, receivableExplicit, false, null));

        long totalReceivable = checked(receivableFromTenders + receivableExplicit);
        // Receivable from tenders and from the explicit argument are pooled, and any positive
        // total needs a non-empty customer id.
        if (totalReceivable > 0L && (!customerId.HasValue || customerId.Value == Guid.Empty))
            return FinanceRuleValidationResult.Fail("CUSTOMER_REQUIRED_FOR_RECEIVABLE", "البيع الآجل أو المتبقي على الذمة يتطلب تحديد عميل مسجل بالفاتورة.");

        long totalPaidNow = checked(physicalCash + card + transfer);
        long totalApplied = checked(totalPaidNow + totalReceivable);
        // The match must be exact, so overpaying by card or transfer fails; only the cash portion
        // can have change.
        if (totalApplied != grandTotalMinor)
            return FinanceRuleValidationResult.Fail("SETTLEMENT_TOTAL_MISMATCH", $"مجموع وسائل السداد والآجل ({totalApplied}) لا يطابق صافي الفاتورة ({grandTotalMinor}).");

        // If no tendered cash is given, it defaults to the cash portion, which makes the change
        // zero.
        long cashGiven = cashTenderedByCustomerMinor ?? physicalCash;
        if (cashGiven < physicalCash)
            return FinanceRuleValidationResult.Fail("CASH_TENDERED_BELOW_CASH_PORTION", "المبلغ النقدي المستلم من العميل أقل من الجزء النقدي المطلوب سداده.");
        long cashChange = checked(cashGiven - physicalCash);

        evaluation = new PosSplitTenderEvaluation(physicalCash, cashGiven, cashChange, card, transfer, totalReceivable, totalPaidNow, grandTotalMinor, normalizedTenders);
        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// Applies a return in a fixed order: first against the open receivable on the original sale,
    /// then against any replacement sale, and pays only the rest out as a refund.
    /// </summary>
    public static FinanceRuleValidationResult TryEvaluateReturnSettlement(
        long returnTotalMinor,
        long originalRemainingReceivableMinor,
        long replacementSaleGrandTotalMinor,
        CollectionPaymentMethod refundMethodForExcess,
        long expectedPhysicalCashInBoxMinor,
        long? requestedExplicitDisbursedRefundMinor,
        out PosReturnSettlementEvaluation? evaluation)
    {
        evaluation = null;
        if (returnTotalMinor <= 0L)
            return FinanceRuleValidationResult.Fail("INVALID_RETURN_AMOUNT", "إجمالي المرتجع يجب أن يكون أكبر من الصفر.");

        // A negative receivable counts as zero. For example, a return of 500 against an open
        // receivable of 200 offsets 200 and leaves 300.
        long amountOffsetByReceivable = Math.Min(returnTotalMinor, Math.Max(0L, originalRemainingReceivableMinor));
        long returnAmountRemainingAfterReceivable = checked(returnTotalMinor - amountOffsetByReceivable);

        // An explicitly requested refund may not exceed what is left after the receivable offset.
        // Continuing the example above, asking for 400 of the remaining 300 fails.
        if (requestedExplicitDisbursedRefundMinor.HasValue && requestedExplicitDisbursedRefundMinor.Value > returnAmountRemainingAfterReceivable)
            return FinanceRuleValidationResult.Fail("RETURN_MUST_OFFSET_RECEIVABLE_FIRST", "يجب خصم قيمة المرتجع من ذمة العميل المفتوحة على الفاتورة أولاً قبل صرف أي مبلغ مسترد.");

        // The remainder is then applied to the replacement sale. With 300 left and a replacement
        // of 100, the replacement balance becomes 0 and 200 remains.
        long offsetByReplacement = Math.Min(returnAmountRemainingAfterReceivable, Math.Max(0L, replacementSaleGrandTotalMinor));
        long newReplacementBalance = checked(Math.Max(0L, replacementSaleGrandTotalMinor) - offsetByReplacement);
        // The refund is whatever is left after both offsets, so it is never negative. The
        // requested explicit amount is only validated and does not change this figure.
        long refundDisbursed = checked(returnAmountRemainingAfterReceivable - offsetByReplacement);

        // The drawer balance is checked only for a positive refund paid in cash; refunds by other
        // methods skip this check.
        if (refundDisbursed > 0L && refundMethodForExcess == CollectionPaymentMethod.Cash && expectedPhysicalCashInBoxMinor < refundDisbursed)
            return FinanceRuleValidationResult.Fail("INSUFFICIENT_EXPECTED_CASH_IN_BOX", $"الرصيد النقدي المتوقع في الصندوق ({expectedPhysicalCashInBoxMinor}) لا يكفي لصرف المرتجع نقداً ({refundDisbursed}).");

        evaluation = new PosReturnSettlementEvaluation(returnTotalMinor, amountOffsetByReceivable, offsetByReplacement, newReplacementBalance, refundDisbursed);
        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// Divides by ten to the power of the scale, so 12345 at scale 2 gives 123.45. Scales outside 0
    /// to 4 throw.
    /// </summary>
    public static decimal MajorDecimalFromMinorDecimal(decimal minorDecimal, int minorUnitScale) => minorUnitScale switch
    {
        0 => minorDecimal,
        1 => minorDecimal / 10m,
        2 => minorDecimal / 100m,
        3 => minorDecimal / 1_000m,
        4 => minorDecimal / 10_000m,
        _ => throw new ArgumentOutOfRangeException(nameof(minorUnitScale)),
    };

    /// <summary>
    /// Returns the discount in minor units for one base. A fixed amount is read as minor units and
    /// must be a whole number. A percentage is rounded half away from zero.
    /// </summary>
    private static FinanceRuleValidationResult TryComputeDiscountMinor(long baseAmountMinor, QuoteDiscountKind kind, decimal inputValue, out long discountMinor)
    {
        discountMinor = 0L;
        if (inputValue < 0m) return FinanceRuleValidationResult.Fail("NEGATIVE_DISCOUNT", "قيمة الخصم لا يمكن أن تكون سالبة.");
        switch (kind)
        {
            case QuoteDiscountKind.None:
                discountMinor = 0L;
                return FinanceRuleValidationResult.Ok();
            case QuoteDiscountKind.FixedAmount:
                // A fixed value such as 12.5 is rejected here rather than rounded.
                if (decimal.Truncate(inputValue) != inputValue) return FinanceRuleValidationResult.Fail("INVALID_FIXED_DISCOUNT", "قيمة الخصم الثابت بالوحدة الصغرى يجب أن تكون عدداً صحيحاً.");
                long fixedMinor = (long)inputValue;
                // A fixed discount above the base is a failure, while the percentage path below
                // clamps instead.
                if (fixedMinor > baseAmountMinor) return FinanceRuleValidationResult.Fail("DISCOUNT_EXCEEDS_BASE", "قيمة الخصم تتجاوز صافي المبلغ القابل للخصم.");
                discountMinor = fixedMinor;
                return FinanceRuleValidationResult.Ok();
            case QuoteDiscountKind.Percentage:
                if (inputValue > 100m) return FinanceRuleValidationResult.Fail("INVALID_PERCENT_DISCOUNT", "نسبة الخصم لا يمكن أن تتجاوز 100%.");
                // For example, 12.5% of 999 is 124.875, which rounds to 125.
                discountMinor = (long)Math.Round(baseAmountMinor * (inputValue / 100m), 0, MidpointRounding.AwayFromZero);
                // The percentage is already capped at 100, so this clamp only guards the rounded
                // result.
                if (discountMinor > baseAmountMinor) discountMinor = baseAmountMinor;
                return FinanceRuleValidationResult.Ok();
            default:
                return FinanceRuleValidationResult.Fail("UNSUPPORTED_DISCOUNT_KIND", "نوع الخصم غير مدعوم.");
        }
    }

    /// <summary>
    /// Splits a total into whole minor units in proportion to the weights using the
    /// largest-remainder method, so the parts always add up to the total. For example, 10 over
    /// weights 300, 200 and 100 gives floors of 5, 3 and 1. The single leftover unit goes to the
    /// line with the largest remainder (400 out of 600), giving 5, 3 and 2.
    /// </summary>
    private static long[] DistributeProRata(long totalToDistribute, IReadOnlyList<(int LineIndex, long Weight)> weights)
    {
        var result = new long[weights.Count];
        // A zero total or an empty list returns all zeros in an array of the same length as the
        // weights.
        if (totalToDistribute == 0L || weights.Count == 0) return result;
        decimal totalWeight = 0m;
        for (int i = 0; i < weights.Count; i++) if (weights[i].Weight > 0L) totalWeight += weights[i].Weight;
        // If no weight is positive, nothing is distributed and every share stays zero.
        if (totalWeight <= 0m) return result;

        var fractions = new (int Index, decimal Frac, int LineIndexTie)[weights.Count];
        long assignedTotal = 0L;
        for (int i = 0; i < weights.Count; i++)
        {
            // Negative weights count as zero, so such a line gets no share beyond any leftover
            // units handed out below.
            decimal w = Math.Max(0L, weights[i].Weight);
            decimal ideal = (decimal)totalToDistribute * w;
            // The fraction is kept as the unscaled remainder, ideal minus floor × totalWeight,
            // which avoids a rounding step in the comparison.
            long floor = (long)decimal.Truncate(ideal / totalWeight);
            decimal frac = ideal - (decimal)floor * totalWeight;
            result[i] = floor;
            assignedTotal = checked(assignedTotal + floor);
            fractions[i] = (i, frac, weights[i].LineIndex);
        }

        // The leftover units come from truncation and are fewer than the number of weights, so one
        // pass hands out at most one extra unit per line.
        long remainder = checked(totalToDistribute - assignedTotal);
        if (remainder > 0L)
        {
            // Ties on the remainder go to the lower LineIndex, which keeps the result independent
            // of how the sort orders equal keys.
            var ordered = fractions.OrderByDescending(r => r.Frac).ThenBy(r => r.LineIndexTie).ToList();
            for (int k = 0; k < ordered.Count && remainder > 0L; k++, remainder--)
                result[ordered[k].Index] = checked(result[ordered[k].Index] + 1L);
        }
        return result;
    }

    /// <summary>
    /// Uses the same item-first precedence as the effective policy in TryEvaluateCartPricing and
    /// returns "NONE" when neither policy sets a floor.
    /// </summary>
    private static string ResolveFloorSourceCode(PriceFloorPolicy itemPolicy, PriceFloorPolicy categoryPolicy)
    {
        if (itemPolicy.Kind == FloorSourceKind.FixedMinor) return "ITEM_FIXED";
        if (itemPolicy.Kind == FloorSourceKind.MarginPercentOverCost) return "ITEM_MARGIN_OVER_COST";
        if (categoryPolicy.Kind == FloorSourceKind.FixedMinor) return "CATEGORY_FIXED";
        if (categoryPolicy.Kind == FloorSourceKind.MarginPercentOverCost) return "CATEGORY_MARGIN_OVER_COST";
        return "NONE";
    }

    /// <summary>
    /// Builds a '|' separated header of currency, cart discount, tax and grand total, then one ";L"
    /// segment per line in list order. The SHA-256 hash of that text is returned as 64 lowercase
    /// hex digits.
    /// </summary>
    private static string ComputeCartFingerprint(
        CurrencyProfile currency,
        QuoteDiscountKind cartDiscountKind,
        decimal cartDiscountValue,
        long cartDiscountMinor,
        decimal taxPercent,
        long taxAmountMinor,
        long grandTotalMinor,
        IReadOnlyList<PosCalculatedLineBreakdown> lines)
    {
        var sb = new StringBuilder();
        // Decimals use "0.####" with the invariant culture, so 12.50 and 12.5 give the same text,
        // and the machine's culture settings do not change the hash.
        sb.Append(currency.CurrencyCode).Append('|').Append(currency.MinorUnitScale).Append('|')
          .Append((int)cartDiscountKind).Append('|').Append(cartDiscountValue.ToString("0.####", CultureInfo.InvariantCulture)).Append('|')
          .Append(cartDiscountMinor).Append('|')
          .Append(taxPercent.ToString("0.####", CultureInfo.InvariantCulture)).Append('|').Append(taxAmountMinor).Append('|').Append(grandTotalMinor);
        // Lines are hashed in their list order, so the same lines in a different order give a
        // different fingerprint. Absent ids and serials are written as "-".
        foreach (var line in lines)
        {
            sb.Append(";L").Append(line.LineIndex).Append(':').Append((int)line.LineKind).Append(':')
              .Append(line.VariantId?.ToString("N") ?? "-").Append(':').Append(line.ServiceTypeId?.ToString("N") ?? "-").Append(':')
              .Append(line.NormalizedSerial ?? "-").Append(':').Append(line.Quantity).Append(':').Append(line.UnitListPriceMinor).Append(':')
              .Append((int)line.LineDiscountKind).Append(':').Append(line.LineDiscountInputValue.ToString("0.####", CultureInfo.InvariantCulture)).Append(':')
              .Append(line.ProratedCartDiscountMinor).Append(':')
              .Append(line.EffectivePriceFloorMinor).Append(':').Append(line.VariantRowVersion);
        }
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
