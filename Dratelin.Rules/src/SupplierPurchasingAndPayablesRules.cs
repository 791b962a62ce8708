/*
 * Holds the pure rules for supplier purchasing and payables. It converts between settlement and
 * return-resolution codes and their enums. It prices a purchase invoice and spreads the header
 * discount and shipping across its lines using DistributeLargestRemainder. It splits one supplier
 * payment over open purchase invoices and an opening balance, labels an invoice's payable status,
 * and divides a supplier return between payable reduction, cash refund and credit memo. Amounts
 * are long minor units. Validation failures come back as outcome records with an error code and an
 * Arabic message, while checked arithmetic throws OverflowException on overflow.
 */
namespace Dratelin.Rules;

public static class SupplierPurchasingAndPayablesRules
{
    /// <summary>
    /// These codes are reused elsewhere in the class: CASH and CREDIT are also accepted by
    /// TryParseReturnResolutionMode, and PARTIAL doubles as the payable status code in
    /// EvaluatePayableStatus.
    /// </summary>
    public const string SettlementModeCash = "CASH";
    public const string SettlementModeCredit = "CREDIT";
    public const string SettlementModePartial = "PARTIAL";

    public const string ReturnModePayableReduction = "PAYABLE_REDUCTION";
    public const string ReturnModeCashRefund = "CASH_REFUND";
    public const string ReturnModeSupplierCredit = "SUPPLIER_CREDIT";

    /// <summary>
    /// Matching trims the input and upper-cases it with the invariant culture, so " paid " yields
    /// CashImmediately. Unknown or blank input returns false and leaves mode at CreditPayable.
    /// </summary>
    public static bool TryParseSettlementMode(string? code, out PurchaseSettlementMode mode)
    {
        // An out parameter must be assigned before any return, so a caller that ignores the false
        // result still gets CreditPayable.
        mode = PurchaseSettlementMode.CreditPayable;

        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        switch (code.Trim().ToUpperInvariant())
        {
            case SettlementModeCash:
            case "PAID":
            case "IMMEDIATE_CASH":
                mode = PurchaseSettlementMode.CashImmediately;
                return true;
            case SettlementModeCredit:
            case "PAYABLE":
            case "ON_ACCOUNT":
                mode = PurchaseSettlementMode.CreditPayable;
                return true;
            case SettlementModePartial:
                mode = PurchaseSettlementMode.PartialSettlement;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Output codes parse back to the same enum value through TryParseSettlementMode. Any enum
    /// value outside the three named ones is written as CREDIT.
    /// </summary>
    public static string ToCode(PurchaseSettlementMode mode)
    {
        return mode switch
        {
            PurchaseSettlementMode.CashImmediately => SettlementModeCash,
            PurchaseSettlementMode.CreditPayable => SettlementModeCredit,
            PurchaseSettlementMode.PartialSettlement => SettlementModePartial,
            _ => SettlementModeCredit
        };
    }

    /// <summary>
    /// Values outside the three named modes get the same label as CreditPayable, matching the
    /// fallback in ToCode.
    /// </summary>
    public static string ToArabicLabel(PurchaseSettlementMode mode)
    {
        return mode switch
        {
            PurchaseSettlementMode.CashImmediately => "سداد فوري",
            PurchaseSettlementMode.CreditPayable => "شراء آجل (ذمة مورد)",
            PurchaseSettlementMode.PartialSettlement => "سداد جزئي والمتبقي آجل",
            _ => "شراء آجل (ذمة مورد)"
        };
    }

    /// <summary>
    /// Unlike the settlement parser, null or whitespace input succeeds and yields
    /// ReducePayableFirstThenCashRefund, so a blank code means the automatic mode. The settlement
    /// codes CASH and CREDIT are accepted here as aliases for CashRefund and SupplierCreditMemo.
    /// </summary>
    public static bool TryParseReturnResolutionMode(string? code, out SupplierReturnResolutionMode mode)
    {
        mode = SupplierReturnResolutionMode.ReducePayableFirstThenCashRefund;

        if (string.IsNullOrWhiteSpace(code))
        {
            return true;
        }

        switch (code.Trim().ToUpperInvariant())
        {
            case ReturnModePayableReduction:
            case "AUTO":
            case "REDUCE_PAYABLE":
                mode = SupplierReturnResolutionMode.ReducePayableFirstThenCashRefund;
                return true;
            case SettlementModeCash:
            case ReturnModeCashRefund:
            case "REFUND_CASH":
                mode = SupplierReturnResolutionMode.CashRefund;
                return true;
            case SettlementModeCredit:
            case ReturnModeSupplierCredit:
            case "CREDIT_MEMO":
                mode = SupplierReturnResolutionMode.SupplierCreditMemo;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The fallback for unnamed enum values is PAYABLE_REDUCTION, the same mode that blank input
    /// parses to.
    /// </summary>
    public static string ToCode(SupplierReturnResolutionMode mode)
    {
        return mode switch
        {
            SupplierReturnResolutionMode.ReducePayableFirstThenCashRefund => ReturnModePayableReduction,
            SupplierReturnResolutionMode.CashRefund => ReturnModeCashRefund,
            SupplierReturnResolutionMode.SupplierCreditMemo => ReturnModeSupplierCredit,
            _ => ReturnModePayableReduction
        };
    }

    public static string ToArabicLabel(SupplierReturnResolutionMode mode)
    {
        return mode switch
        {
            SupplierReturnResolutionMode.ReducePayableFirstThenCashRefund => "تخفيض ذمة المورد أولاً",
            SupplierReturnResolutionMode.CashRefund => "استرداد نقدي/بنكي من المورد",
            SupplierReturnResolutionMode.SupplierCreditMemo => "إشعار رصيد دائن لدى المورد",
            _ => "تخفيض ذمة المورد أولاً"
        };
    }

    /// <summary>
    /// Validates the inputs, then totals every line in one pass and allocates in a second pass. Tax
    /// is charged on the net after header discount, and shipping is added after tax. Example:
    /// 3×1000 with no discount and 1×2000 with 500 off give nets of 3000 and 1500 (4500 in total).
    /// A header discount of 450 leaves 4050; 10% tax is 405, and shipping of 300 brings the grand
    /// total to 4755. The header discount splits 300/150 and shipping splits 200/100, so the line
    /// nets become 2900 and 1450.
    /// </summary>
    public static PurchaseCalculationOutcome CalculatePurchase(
        IReadOnlyList<PurchaseLineCalculationInput> lines,
        long headerDiscountMinor = 0,
        long shippingAndFeesMinor = 0,
        decimal optionalTaxPercent = 0m)
    {
        // Checks run in a fixed order and the first failure is returned, with every total zero and
        // no lines.
        if (lines is null || lines.Count == 0)
        {
            return InvalidPurchase("PURCHASE_LINES_REQUIRED", "يجب إضافة صنف واحد على الأقل في فاتورة الشراء.");
        }

        if (headerDiscountMinor < 0)
        {
            return InvalidPurchase("NEGATIVE_HEADER_DISCOUNT", "خصم الفاتورة لا يمكن أن يكون سالباً.");
        }

        if (shippingAndFeesMinor < 0)
        {
            return InvalidPurchase("NEGATIVE_SHIPPING_FEES", "مصاريف الشحن والتوصيل لا يمكن أن تكون سالبة.");
        }

        // Both bounds are inclusive, so 0 and 100 are valid percentages.
        if (optionalTaxPercent < 0m || optionalTaxPercent > 100m)
        {
            return InvalidPurchase("INVALID_OPTIONAL_TAX_PERCENT", "نسبة الضريبة الاختيارية يجب أن تكون بين 0 و 100.");
        }

        long subtotal = 0;
        long totalLineDiscounts = 0;
        long netItemsTotal = 0;

        // Per-line figures are kept because the allocation pass needs netItemsTotal, which is
        // known only after every line has been read.
        var lineEffectiveNet = new List<(int LineNumber, int Quantity, long UnitCost, long LineDiscount, long GrossLineAmount, long LineNetBeforeAlloc)>(lines.Count);

        foreach (var line in lines)
        {
            // A bad line stops the whole calculation. The message quotes the caller's LineNumber,
            // not the position of the line in the list.
            if (line.Quantity <= 0)
            {
                return InvalidPurchase("INVALID_PURCHASE_LINE_QUANTITY", $"كمية الصنف في السطر {line.LineNumber} يجب أن تكون أكبر من الصفر.");
            }

            if (line.UnitCostMinor < 0)
            {
                return InvalidPurchase("NEGATIVE_PURCHASE_UNIT_COST", $"تكلفة الوحدة في السطر {line.LineNumber} لا يمكن أن تكون سالبة.");
            }

            if (line.LineDiscountMinor < 0)
            {
                return InvalidPurchase("NEGATIVE_LINE_DISCOUNT", $"خصم السطر {line.LineNumber} لا يمكن أن يكون سالباً.");
            }

            // The checked multiplication throws OverflowException instead of wrapping on huge
            // quantity × cost.
            long gross = checked(line.UnitCostMinor * (long)line.Quantity);

            // A discount equal to the gross amount is allowed and leaves the line net at zero.
            if (line.LineDiscountMinor > gross)
            {
                return InvalidPurchase("LINE_DISCOUNT_EXCEEDS_SUBTOTAL", $"خصم السطر {line.LineNumber} يتجاوز إجمالي قيمة السطر.");
            }

            long net = checked(gross - line.LineDiscountMinor);
            subtotal = checked(subtotal + gross);
            totalLineDiscounts = checked(totalLineDiscounts + line.LineDiscountMinor);
            netItemsTotal = checked(netItemsTotal + net);
            lineEffectiveNet.Add((line.LineNumber, line.Quantity, line.UnitCostMinor, line.LineDiscountMinor, gross, net));
        }

        // A header discount equal to the net items total is allowed and leaves zero to tax.
        if (headerDiscountMinor > netItemsTotal)
        {
            return InvalidPurchase("HEADER_DISCOUNT_EXCEEDS_SUBTOTAL", "الخصم الإجمالي على فاتورة الشراء يتجاوز صافي البنود.");
        }

        long subtotalAfterHeaderDiscount = checked(netItemsTotal - headerDiscountMinor);
        // The percentage is rounded to two places before use and is reported in that rounded form.
        // The tax is then rounded to whole minor units away from zero, so 4050 at 15% gives 607.5,
        // which rounds to 608.
        decimal normalizedTaxPercent = decimal.Round(optionalTaxPercent, 2, MidpointRounding.AwayFromZero);
        long taxTotalMinor = normalizedTaxPercent > 0m
            ? (long)decimal.Round(subtotalAfterHeaderDiscount * normalizedTaxPercent / 100m, 0, MidpointRounding.AwayFromZero)
            : 0;

        // Shipping is added after tax, so it is never part of the tax base.
        long grandTotalMinor = checked(subtotalAfterHeaderDiscount + shippingAndFeesMinor + taxTotalMinor);

        var resultLines = new List<PurchaseLineCalculationResult>(lineEffectiveNet.Count);

        // Line nets are the normal weights. When every line nets to zero, shipping is spread by
        // quantity instead, so lines still carry landed cost.
        var baseWeights = lineEffectiveNet.Select(x => x.LineNetBeforeAlloc).ToArray();
        var quantityWeights = lineEffectiveNet.Select(x => (long)x.Quantity).ToArray();

        // When there is nothing to spread, a zero array of the line count keeps the indexing in
        // the loop below valid.
        var headerAllocations = headerDiscountMinor > 0 && netItemsTotal > 0
            ? DistributeLargestRemainder(headerDiscountMinor, baseWeights)
            : new long[lineEffectiveNet.Count];

        var shippingAllocations = shippingAndFeesMinor > 0
            ? DistributeLargestRemainder(shippingAndFeesMinor, netItemsTotal > 0 ? baseWeights : quantityWeights)
            : new long[lineEffectiveNet.Count];

        for (int i = 0; i < lineEffectiveNet.Count; i++)
        {
            var src = lineEffectiveNet[i];
            long headerAlloc = headerAllocations[i];
            long shipAlloc = shippingAllocations[i];

            // The header share is subtracted and the shipping share added. Tax is never allocated
            // to lines. Without clamping, the per-line nets sum to the discounted subtotal plus
            // shipping.
            long netAfterAllocations = checked(src.LineNetBeforeAlloc - headerAlloc + shipAlloc);
            // This clamp keeps the effective unit cost from going negative.
            if (netAfterAllocations < 0)
            {
                netAfterAllocations = 0;
            }

            // Quantity was checked to be positive, so the division is defined. For example, 2900
            // over 3 units gives 966.666667 at six decimals.
            decimal effectiveUnitCost = decimal.Round(
                (decimal)netAfterAllocations / src.Quantity,
                6,
                MidpointRounding.AwayFromZero);

            resultLines.Add(new PurchaseLineCalculationResult(
                src.LineNumber,
                src.Quantity,
                src.UnitCost,
                src.LineDiscount,
                src.GrossLineAmount,
                src.LineNetBeforeAlloc,
                headerAlloc,
                shipAlloc,
                netAfterAllocations,
                effectiveUnitCost));
        }

        // The header discount is reported as entered. Because largest-remainder allocation is
        // exact, the per-line header and shipping shares add up to these totals.
        return new PurchaseCalculationOutcome(
            IsSuccessful: true,
            ErrorCode: null,
            ErrorMessageArabic: null,
            SubtotalMinor: subtotal,
            LineDiscountsTotalMinor: totalLineDiscounts,
            NetLineItemsTotalMinor: netItemsTotal,
            HeaderDiscountEnteredMinor: headerDiscountMinor,
            ShippingAndFeesMinor: shippingAndFeesMinor,
            OptionalTaxPercent: normalizedTaxPercent,
            TaxTotalMinor: taxTotalMinor,
            GrandTotalMinor: grandTotalMinor,
            Lines: resultLines);
    }

    /// <summary>
    /// The remaining payable is taken as given and is not recomputed from the other amounts. Any
    /// zero or negative remainder counts as settled. SETTLED_BY_RETURN is used only when no cash
    /// was paid, some payable was reduced by a return, and the total is positive; otherwise a
    /// settled invoice is PAID. Any payment or return on an invoice that still has a remainder
    /// makes it PARTIAL.
    /// </summary>
    public static (string Code, string MessageArabic) EvaluatePayableStatus(
        long grandTotalMinor,
        long paidAmountMinor,
        long returnedPayableReductionMinor,
        long remainingPayableMinor)
    {
        if (remainingPayableMinor <= 0)
        {
            if (paidAmountMinor == 0 && returnedPayableReductionMinor > 0 && grandTotalMinor > 0)
            {
                return ("SETTLED_BY_RETURN", "مسواة بالمرتجع");
            }

            return ("PAID", "مسددة بالكامل");
        }

        if (paidAmountMinor > 0 || returnedPayableReductionMinor > 0)
        {
            return (SettlementModePartial, "مسددة جزئياً");
        }

        return ("UNPAID", "آجلة غير مسددة");
    }

    /// <summary>
    /// Runs several phases in order: explicit allocations, then the opening balance if requested
    /// first, then purchases by oldest due date, then the opening balance last. Any failure returns
    /// an empty plan, so nothing is partly applied. Example: a payment of 1000 against an opening
    /// balance of 300, invoice A (400, due first) and invoice B (500) gives A 400, B 500 and
    /// opening 100. That leaves 200 outstanding.
    /// </summary>
    public static SupplierPaymentAllocationOutcome AllocatePaymentAcrossPayables(
        long paymentAmountMinor,
        long openingBalancePayableRemainingMinor,
        IReadOnlyList<OpenPurchasePayableCandidate> openPurchases,
        IReadOnlyList<ExplicitPurchaseAllocationInput>? explicitAllocations = null,
        bool allocateExplicitOpeningBalanceFirst = false)
    {
        // This failure sums the opening balance as passed in, before negative values are clamped,
        // together with the positive purchase remainders.
        if (paymentAmountMinor <= 0)
        {
            return new SupplierPaymentAllocationOutcome(
                false,
                "INVALID_PAYMENT_AMOUNT",
                "مبلغ سداد المورد يجب أن يكون أكبر من الصفر.",
                0, 0, 0,
                openingBalancePayableRemainingMinor + openPurchases.Sum(p => Math.Max(0L, p.RemainingPayableMinor)),
                Array.Empty<SupplierPaymentAllocationPlanItem>());
        }

        // A negative opening balance counts as zero, so it neither adds to the outstanding total
        // nor receives money.
        if (openingBalancePayableRemainingMinor < 0)
        {
            openingBalancePayableRemainingMinor = 0;
        }

        // Invoices with nothing left to pay are dropped. ToDictionary throws ArgumentException if
        // two open candidates share a PurchaseId.
        var purchases = openPurchases.Where(p => p.RemainingPayableMinor > 0).ToDictionary(p => p.PurchaseId, p => p);
        long totalOutstanding = checked(openingBalancePayableRemainingMinor + purchases.Values.Sum(p => p.RemainingPayableMinor));

        // Paying exactly the outstanding amount is allowed. Any excess is rejected rather than
        // kept as a supplier credit.
        if (paymentAmountMinor > totalOutstanding)
        {
            return new SupplierPaymentAllocationOutcome(
                false,
                "PAYMENT_EXCEEDS_OUTSTANDING_PAYABLE",
                "مبلغ السداد يتجاوز إجمالي الرصيد المستحق للمورد.",
                paymentAmountMinor, 0, 0, totalOutstanding,
                Array.Empty<SupplierPaymentAllocationPlanItem>());
        }

        var plan = new List<SupplierPaymentAllocationPlanItem>();
        long remainingToPay = paymentAmountMinor;
        long totalToPurchases = 0;
        long totalToOpening = 0;

        // This working copy of each invoice's remainder is reduced phase by phase, so the due-date
        // pass sees what the explicit allocations left. The candidate records are not changed.
        var purchaseRemaining = purchases.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.RemainingPayableMinor);
        long openingRemaining = openingBalancePayableRemainingMinor;

        // Phase 1: honor explicit operator-directed line allocations against purchase invoices.
        if (explicitAllocations is not null && explicitAllocations.Count > 0)
        {
            // Tracks the purchases already allocated so that the same invoice cannot appear twice
            // in the explicit list.
            var seen = new HashSet<Guid>();
            foreach (var alloc in explicitAllocations)
            {
                if (alloc.PurchaseId == Guid.Empty || alloc.AmountMinor <= 0)
                {
                    return new SupplierPaymentAllocationOutcome(
                        false,
                        "INVALID_EXPLICIT_ALLOCATION",
                        "تخصيص السداد على فواتير المشتريات يتطلب مبلغاً موجباً ومعرف فاتورة صالحاً.",
                        paymentAmountMinor, 0, 0, totalOutstanding,
                        Array.Empty<SupplierPaymentAllocationPlanItem>());
                }

                if (!seen.Add(alloc.PurchaseId))
                {
                    return new SupplierPaymentAllocationOutcome(
                        false,
                        "DUPLICATE_PURCHASE_ALLOCATION",
                        "تم تكرار نفس فاتورة الشراء في جدول توزيع الدفعة.",
                        paymentAmountMinor, 0, 0, totalOutstanding,
                        Array.Empty<SupplierPaymentAllocationPlanItem>());
                }

                // A target must be one of the open candidates, so an invoice that is fully paid or
                // unknown is rejected here.
                if (!purchases.TryGetValue(alloc.PurchaseId, out var row))
                {
                    return new SupplierPaymentAllocationOutcome(
                        false,
                        "PURCHASE_NOT_OPEN_FOR_ALLOCATION",
                        "إحدى الفواتير المحددة للسداد غير مفتوحة أو تخص مورداً/فرعاً مختلفاً.",
                        paymentAmountMinor, 0, 0, totalOutstanding,
                        Array.Empty<SupplierPaymentAllocationPlanItem>());
                }

                if (alloc.AmountMinor > purchaseRemaining[alloc.PurchaseId])
                {
                    return new SupplierPaymentAllocationOutcome(
                        false,
                        "ALLOCATION_EXCEEDS_PURCHASE_PAYABLE",
                        $"المبلغ المخصص للفاتورة «{row.PurchaseNumber}» يتجاوز المتبقي عليها.",
                        paymentAmountMinor, 0, 0, totalOutstanding,
                        Array.Empty<SupplierPaymentAllocationPlanItem>());
                }

                // The check runs against the running remainder, so an over-large explicit total
                // fails at the entry that crosses it. With a payment of 500 and two entries of
                // 300, the second entry fails.
                if (alloc.AmountMinor > remainingToPay)
                {
                    return new SupplierPaymentAllocationOutcome(
                        false,
                        "ALLOCATION_SUM_EXCEEDS_PAYMENT",
                        "مجموع المبالغ المخصصة للفواتير يتجاوز قيمة الدفعة الإجمالية.",
                        paymentAmountMinor, 0, 0, totalOutstanding,
                        Array.Empty<SupplierPaymentAllocationPlanItem>());
                }

                purchaseRemaining[alloc.PurchaseId] -= alloc.AmountMinor;
                remainingToPay -= alloc.AmountMinor;
                totalToPurchases += alloc.AmountMinor;

                plan.Add(new SupplierPaymentAllocationPlanItem(
                    alloc.PurchaseId,
                    row.PurchaseNumber,
                    IsOpeningBalanceAllocation: false,
                    AllocatedAmountMinor: alloc.AmountMinor,
                    RemainingOnTargetAfterMinor: purchaseRemaining[alloc.PurchaseId]));
            }
        }

        // Even when requested, the opening balance comes after the explicit invoice allocations,
        // not before them.
        if (remainingToPay > 0 && allocateExplicitOpeningBalanceFirst && openingRemaining > 0)
        {
            long applyOpen = Math.Min(remainingToPay, openingRemaining);
            openingRemaining -= applyOpen;
            remainingToPay -= applyOpen;
            totalToOpening += applyOpen;

            plan.Add(new SupplierPaymentAllocationPlanItem(
                null,
                null,
                true,
                applyOpen,
                openingRemaining));
        }

        if (remainingToPay > 0)
        {
            // Invoices are ordered by due date, falling back to received date, then by received
            // date and id so the order is deterministic. An invoice that was only partly covered
            // by an explicit allocation can receive more here, which adds a second plan item for
            // it.
            var orderedPurchases = purchases.Values
                .OrderBy(p => p.DueAtUtc ?? p.ReceivedAtUtc)
                .ThenBy(p => p.ReceivedAtUtc)
                .ThenBy(p => p.PurchaseId)
                .ToArray();

            foreach (var purchase in orderedPurchases)
            {
                if (remainingToPay <= 0)
                {
                    break;
                }

                long currentPayable = purchaseRemaining[purchase.PurchaseId];
                if (currentPayable <= 0)
                {
                    continue;
                }

                long applyAmt = Math.Min(remainingToPay, currentPayable);
                purchaseRemaining[purchase.PurchaseId] -= applyAmt;
                remainingToPay -= applyAmt;
                totalToPurchases += applyAmt;

                plan.Add(new SupplierPaymentAllocationPlanItem(
                    purchase.PurchaseId,
                    purchase.PurchaseNumber,
                    false,
                    applyAmt,
                    purchaseRemaining[purchase.PurchaseId]));
            }
        }

        // Whatever is still unpaid goes to the opening balance last. If the opening-first step ran
        // and money remained, the balance is already zero, so the plan holds at most one opening
        // item.
        if (remainingToPay > 0 && openingRemaining > 0)
        {
            long applyOpen = Math.Min(remainingToPay, openingRemaining);
            openingRemaining -= applyOpen;
            remainingToPay -= applyOpen;
            totalToOpening += applyOpen;

            plan.Add(new SupplierPaymentAllocationPlanItem(
                null,
                null,
                true,
                applyOpen,
                openingRemaining));
        }

        // Confirms that the whole payment was placed. Otherwise the outcome reports a mismatch
        // with an empty plan.
        if (remainingToPay != 0)
        {
            return new SupplierPaymentAllocationOutcome(
                false,
                "PAYMENT_ALLOCATION_MISMATCH",
                "تعذر توزيع كامل مبلغ الدفعة على الفواتير المفتوحة والرصيد الافتتاحي.",
                paymentAmountMinor, 0, 0, totalOutstanding,
                Array.Empty<SupplierPaymentAllocationPlanItem>());
        }

        // The remaining outstanding amount is the pre-payment total minus the full payment,
        // because the payment was placed in full.
        return new SupplierPaymentAllocationOutcome(
            true,
            null,
            null,
            paymentAmountMinor,
            totalToPurchases,
            totalToOpening,
            checked(totalOutstanding - paymentAmountMinor),
            plan);
    }

    /// <summary>
    /// The outcome splits the return total into payable reduction, cash refund and credit memo.
    /// Credit memo puts everything on credit. Cash refund needs the return to be no more than the
    /// net paid, and it ignores the payable. The automatic mode fills the payable first, then cash
    /// up to the paid amount, and puts the rest on credit. For example, a return of 800 with 500
    /// payable and 200 paid gives 500, 200 and 100.
    /// </summary>
    public static SupplierReturnResolutionOutcome EvaluateSupplierReturnSettlement(
        long returnTotalMinor,
        long currentPurchaseRemainingPayableMinor,
        long netPaidAvailableForCashRefundMinor,
        SupplierReturnResolutionMode mode)
    {
        if (returnTotalMinor <= 0)
        {
            return new SupplierReturnResolutionOutcome(false, "INVALID_RETURN_AMOUNT", "قيمة مرتجع المورد يجب أن تكون أكبر من الصفر.", 0, 0, 0, 0);
        }

        switch (mode)
        {
            case SupplierReturnResolutionMode.SupplierCreditMemo:
                return new SupplierReturnResolutionOutcome(true, null, null, returnTotalMinor, 0, 0, returnTotalMinor);

            case SupplierReturnResolutionMode.CashRefund:
                // A refund equal to the net paid amount is allowed. On failure, only the requested
                // total is echoed back.
                if (returnTotalMinor > netPaidAvailableForCashRefundMinor)
                {
                    return new SupplierReturnResolutionOutcome(
                        false,
                        "RETURN_CASH_REFUND_EXCEEDS_PAID_AMOUNT",
                        "المبلغ المطلوب استرداده نقداً يتجاوز ما تم سداده فعلياً للمورد على الفاتورة.",
                        returnTotalMinor, 0, 0, 0);
                }
                return new SupplierReturnResolutionOutcome(true, null, null, returnTotalMinor, 0, returnTotalMinor, 0);

            case SupplierReturnResolutionMode.ReducePayableFirstThenCashRefund:
                // Negative inputs are treated as zero in this mode, so each part stays
                // non-negative and the three parts always sum to the return total.
                long appliedToPayable = Math.Min(returnTotalMinor, Math.Max(0L, currentPurchaseRemainingPayableMinor));
                long remainder = checked(returnTotalMinor - appliedToPayable);
                long appliedToCash = Math.Min(remainder, Math.Max(0L, netPaidAvailableForCashRefundMinor));
                long creditMemo = checked(remainder - appliedToCash);

                return new SupplierReturnResolutionOutcome(true, null, null, returnTotalMinor, appliedToPayable, appliedToCash, creditMemo);

            // Reached only by enum values outside the three named modes.
            default:
                return new SupplierReturnResolutionOutcome(
                    false,
                    "UNSUPPORTED_RETURN_MODE",
                    "طريقة تسوية مرتجع المورد غير مدعومة.",
                    returnTotalMinor, 0, 0, 0);
        }
    }

    /// <summary>
    /// Splits a whole amount in proportion to the weights so the parts sum exactly to the total.
    /// Each index first takes the floor of its share, and the leftover units go to the largest
    /// fractional remainders. Total 100 with weights 3000 and 1500 gives floors of 66 and 33 with
    /// remainders 3000 and 1500, so index 0 receives the spare unit: [67, 33]. Negative weights
    /// count as zero.
    /// </summary>
    public static long[] DistributeLargestRemainder(long totalAmountMinor, IReadOnlyList<long> weights)
    {
        int n = weights.Count;
        var result = new long[n];
        // An empty weight list gives an empty array, and a zero or negative total gives all zeros.
        if (n == 0 || totalAmountMinor <= 0)
        {
            return result;
        }

        long totalWeight = 0;
        for (int i = 0; i < n; i++)
        {
            if (weights[i] > 0)
            {
                totalWeight = checked(totalWeight + weights[i]);
            }
        }

        // When no weight is positive, the amount is split evenly and lower indices take the extra
        // units. A total of 7 over 3 entries gives [3, 2, 2].
        if (totalWeight <= 0)
        {
            totalWeight = n;
            long lowBase = totalAmountMinor / totalWeight;
            long lowRemainder = totalAmountMinor % totalWeight;
            for (int i = 0; i < n; i++)
            {
                result[i] = lowBase + (i < lowRemainder ? 1 : 0);
            }
            return result;
        }

        var fractions = new (int Index, long Remainder)[n];
        long allocatedSoFar = 0;

        for (int i = 0; i < n; i++)
        {
            long effectiveWeight = Math.Max(0, weights[i]);
            // BigInteger keeps total × weight from overflowing. The quotient is at most the total,
            // so it fits back into a long.
            var product = (System.Numerics.BigInteger)totalAmountMinor * effectiveWeight;
            long baseAlloc = (long)(product / totalWeight);
            long frac = (long)(product % totalWeight);

            result[i] = baseAlloc;
            allocatedSoFar = checked(allocatedSoFar + baseAlloc);
            fractions[i] = (i, frac);
        }

        long left = checked(totalAmountMinor - allocatedSoFar);
        if (left > 0)
        {
            // Remainders are sorted in descending order, and ties go to the lower index, so
            // repeated calls give identical splits.
            Array.Sort(fractions, (a, b) =>
            {
                int cmp = b.Remainder.CompareTo(a.Remainder);
                return cmp == 0 ? a.Index.CompareTo(b.Index) : cmp;
            });

            // Each leftover unit raises the entry with the next largest remainder. The modulo
            // keeps the index inside the array.
            for (long i = 0; i < left; i++)
            {
                int bumpIdx = fractions[i % n].Index;
                result[bumpIdx]++;
            }
        }

        return result;
    }

    /// <summary>
    /// Every amount is zero and the line list is empty, so a failed calculation carries only its
    /// code and message.
    /// </summary>
    private static PurchaseCalculationOutcome InvalidPurchase(string code, string messageAr) => new(
        IsSuccessful: false,
        ErrorCode: code,
        ErrorMessageArabic: messageAr,
        SubtotalMinor: 0,
        LineDiscountsTotalMinor: 0,
        NetLineItemsTotalMinor: 0,
        HeaderDiscountEnteredMinor: 0,
        ShippingAndFeesMinor: 0,
        OptionalTaxPercent: 0,
        TaxTotalMinor: 0,
        GrandTotalMinor: 0,
        Lines: Array.Empty<PurchaseLineCalculationResult>());
}
