/*
 * Holds the finance rules for repair orders: converting payment-method, discount-kind and
 * customer-decision codes to enums and back, validating collections, refunds and quote revisions,
 * working out a quote's money breakdown, and removing sensitive keys from document-snapshot JSON.
 * Each method is static and returns either a converted value or a FinanceRuleValidationResult,
 * with Ok or Fail plus an error code and an Arabic message. Callers usually parse an incoming code
 * first, then pass the enum to a validator or to the breakdown calculation, and store the
 * canonical code that ToCode gives back. The scrubber stands apart and depends only on the
 * forbidden-key set and its substring rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratelin.Rules;

/// <summary>
/// Shared, stateless rule set; the only static state is the read-only forbidden-key set and the
/// JSON writer options, so calls need no ordering.
/// </summary>
public static class RepairFinanceRules
{
    // Constants representing payment methods used in operational workflow
    public const string PaymentMethodCash = "CASH";
    public const string PaymentMethodExternalCard = "EXTERNAL_CARD";
    public const string PaymentMethodExternalTransfer = "EXTERNAL_TRANSFER";
    public const string PaymentMethodCustomerReceivable = "CUSTOMER_RECEIVABLE";

    // Constants representing quote discount kinds
    public const string DiscountKindNone = "NONE";
    public const string DiscountKindFixed = "FIXED_AMOUNT";
    public const string DiscountKindPercentage = "PERCENTAGE";

    // Constants representing customer decision statuses
    public const string DecisionPending = "PENDING";
    public const string DecisionApproved = "APPROVED";
    public const string DecisionRejected = "REJECTED";

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " wallet " maps to
    /// ExternalTransferOrWallet. On any failure the out value is still Cash, so callers must check
    /// the returned bool rather than the method.
    /// </summary>
    public static bool TryParsePaymentMethod(string? code, out CollectionPaymentMethod method)
    {
        method = CollectionPaymentMethod.Cash;
        // Blank input counts as unparseable here, unlike the discount and decision parsers, which
        // treat blank as their default.
        if (string.IsNullOrWhiteSpace(code)) return false;

        switch (code.Trim().ToUpperInvariant())
        {
            case PaymentMethodCash:
                method = CollectionPaymentMethod.Cash;
                return true;
            // Several aliases map to one method, so a round trip normalizes them: "BANK_TRANSFER"
            // parses to ExternalTransferOrWallet and ToCode then returns "EXTERNAL_TRANSFER".
            case "CARD":
            case PaymentMethodExternalCard:
                method = CollectionPaymentMethod.ExternalCard;
                return true;
            case "BANK_TRANSFER":
            case PaymentMethodExternalTransfer:
            case "WALLET":
            case "EXTERNAL_WALLET":
                method = CollectionPaymentMethod.ExternalTransferOrWallet;
                return true;
            case "CUSTOMER_DEBT":
            case "CREDIT":
            case PaymentMethodCustomerReceivable:
                method = CollectionPaymentMethod.CustomerReceivable;
                return true;
            default:
                return false;
        }
    }

    public static string ToCode(CollectionPaymentMethod method)
    {
        // Any value outside the four named members falls back to the cash code.
        return method switch
        {
            CollectionPaymentMethod.Cash => PaymentMethodCash,
            CollectionPaymentMethod.ExternalCard => PaymentMethodExternalCard,
            CollectionPaymentMethod.ExternalTransferOrWallet => PaymentMethodExternalTransfer,
            CollectionPaymentMethod.CustomerReceivable => PaymentMethodCustomerReceivable,
            _ => PaymentMethodCash
        };
    }

    public static string ToArabicLabel(CollectionPaymentMethod method)
    {
        // Arabic display text for each method; an unnamed value gets the cash label, matching
        // ToCode.
        return method switch
        {
            CollectionPaymentMethod.Cash => "نقدي بالصندوق",
            CollectionPaymentMethod.ExternalCard => "بطاقة خارجية برقم مرجع",
            CollectionPaymentMethod.ExternalTransferOrWallet => "تحويل أو محفظة خارجية برقم مرجع",
            CollectionPaymentMethod.CustomerReceivable => "ذمة عميل آجلة",
            _ => "نقدي بالصندوق"
        };
    }

    public static bool AffectsPhysicalDrawerCash(CollectionPaymentMethod method)
    {
        // Only cash changes the physical drawer; card, transfer and receivable entries leave it
        // untouched.
        return method == CollectionPaymentMethod.Cash;
    }

    public static bool RequiresExternalReference(CollectionPaymentMethod method)
    {
        // Cash and customer receivable need no reference; both external kinds do, and
        // ValidateCollectionMethodInput enforces this.
        return method == CollectionPaymentMethod.ExternalCard || method == CollectionPaymentMethod.ExternalTransferOrWallet;
    }

    public static bool TryParseDiscountKind(string? code, out QuoteDiscountKind kind)
    {
        kind = QuoteDiscountKind.None;
        // A missing discount kind is accepted as None, so a blank field yields no discount and
        // true.
        if (string.IsNullOrWhiteSpace(code)) return true; // Default to none

        switch (code.Trim().ToUpperInvariant())
        {
            case DiscountKindNone:
                kind = QuoteDiscountKind.None;
                return true;
            case DiscountKindFixed:
            // Short aliases "FIXED" and "PERCENT" are accepted alongside the canonical codes.
            case "FIXED":
                kind = QuoteDiscountKind.FixedAmount;
                return true;
            case DiscountKindPercentage:
            case "PERCENT":
                kind = QuoteDiscountKind.Percentage;
                return true;
            default:
                return false;
        }
    }

    public static string ToCode(QuoteDiscountKind kind)
    {
        return kind switch
        {
            QuoteDiscountKind.None => DiscountKindNone,
            QuoteDiscountKind.FixedAmount => DiscountKindFixed,
            QuoteDiscountKind.Percentage => DiscountKindPercentage,
            _ => DiscountKindNone
        };
    }

    public static bool TryParseCustomerDecision(string? code, out QuoteApprovalDecision decision)
    {
        decision = QuoteApprovalDecision.Pending;
        // A blank decision means the customer has not answered yet, so it parses as Pending and
        // succeeds.
        if (string.IsNullOrWhiteSpace(code)) return true;

        switch (code.Trim().ToUpperInvariant())
        {
            case DecisionPending:
            // The longer status code is read as Pending too, so it normalizes to "PENDING" when
            // written back.
            case "PENDING_CUSTOMER_APPROVAL":
                decision = QuoteApprovalDecision.Pending;
                return true;
            case DecisionApproved:
                decision = QuoteApprovalDecision.Approved;
                return true;
            case DecisionRejected:
                decision = QuoteApprovalDecision.Rejected;
                return true;
            default:
                return false;
        }
    }

    public static string ToCode(QuoteApprovalDecision decision)
    {
        return decision switch
        {
            QuoteApprovalDecision.Pending => DecisionPending,
            QuoteApprovalDecision.Approved => DecisionApproved,
            QuoteApprovalDecision.Rejected => DecisionRejected,
            _ => DecisionPending
        };
    }

    public static string ToArabicLabel(QuoteApprovalDecision decision)
    {
        return decision switch
        {
            QuoteApprovalDecision.Pending => "بانتظار رد العميل",
            QuoteApprovalDecision.Approved => "معتمد بموافقة العميل",
            QuoteApprovalDecision.Rejected => "مرفوض من العميل",
            _ => "بانتظار رد العميل"
        };
    }

    public static FinanceRuleValidationResult ValidateCollectionMethodInput(
        CollectionPaymentMethod method,
        string? externalReference,
        bool isInitialIntakeDeposit)
    {
        // Checks run in order and the first failure is returned, so a receivable deposit is
        // reported even when its reference is also missing.
        if (isInitialIntakeDeposit && method == CollectionPaymentMethod.CustomerReceivable)
        {
            return FinanceRuleValidationResult.Fail("DEPOSIT_CANNOT_BE_RECEIVABLE", "العربون المبدئي عند الاستلام يمثل مقبوضاً فعلياً ولا يمكن تسجيله كذمة آجلة.");
        }

        // A reference that is only whitespace counts as missing.
        if (RequiresExternalReference(method) && string.IsNullOrWhiteSpace(externalReference))
        {
            return FinanceRuleValidationResult.Fail("EXTERNAL_PAYMENT_REFERENCE_REQUIRED", "رقم المرجع الخارجي إلزامي لعمليات البطاقة أو التحويل أو المحفظة الإلكترونية.");
        }

        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// On success, breakdown is filled and Ok is returned; on any failure breakdown stays null.
    /// Example with labor 10000, parts 5000, 10% discount and 15% tax: subtotal 15000, discount
    /// 1500, taxable base 13500, tax 2025, grand total 15525, and gross-before-discount 15000 +
    /// 2025 = 17025.
    /// </summary>
    public static FinanceRuleValidationResult TryCalculateQuoteBreakdown(
        CurrencyProfile currency,
        long laborAmountMinor,
        long partsSaleAmountMinor,
        long partsCostSnapshotMinor,
        long diagnosticFeeAmountMinor,
        QuoteDiscountKind discountKind,
        decimal discountInputValue,
        decimal optionalTaxPercent,
        out CalculatedQuoteBreakdown? breakdown)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Set first so every early return leaves the caller with null.
        breakdown = null;

        // Each amount is checked for sign before any Money is created; the first negative input
        // decides the error code.
        if (laborAmountMinor < 0) return FinanceRuleValidationResult.Fail("NEGATIVE_LABOR_AMOUNT", "أجرة العمل لا يمكن أن تكون سالبة.");
        if (partsSaleAmountMinor < 0) return FinanceRuleValidationResult.Fail("NEGATIVE_PARTS_SALE_AMOUNT", "سعر بيع قطع الغيار لا يمكن أن يكون سالباً.");
        if (partsCostSnapshotMinor < 0) return FinanceRuleValidationResult.Fail("NEGATIVE_PARTS_COST_AMOUNT", "تكلفة قطع الغيار لا يمكن أن تكون سالبة.");
        if (diagnosticFeeAmountMinor < 0) return FinanceRuleValidationResult.Fail("NEGATIVE_DIAGNOSTIC_FEE", "رسوم الكشف المتفق عليها لا يمكن أن تكون سالبة.");
        if (optionalTaxPercent < 0 || optionalTaxPercent > 100)
        {
            return FinanceRuleValidationResult.Fail("INVALID_OPTIONAL_TAX_PERCENT", "نسبة الضريبة المبسطة الاختيارية يجب أن تقع بين 0% و100%.");
        }

        var laborMoney = currency.CreateNonNegativeMovementMinor(laborAmountMinor);
        var partsMoney = currency.CreateNonNegativeMovementMinor(partsSaleAmountMinor);
        // Only labor and parts make up the subtotal; the diagnostic fee and parts cost are copied
        // into the breakdown but never enter the totals.
        var subtotalMoney = laborMoney.Add(partsMoney);

        Money discountMoney;
        switch (discountKind)
        {
            case QuoteDiscountKind.None:
                discountMoney = Money.Zero(currency.CurrencyCode, currency.MinorUnitScale);
                // The input value is reset so the stored breakdown shows 0 whatever the caller
                // passed with kind None.
                discountInputValue = 0m;
                break;
            case QuoteDiscountKind.FixedAmount:
                // A fixed discount is already in minor units and must be whole, so 250.5 is
                // rejected while 250 becomes a 250-unit discount.
                if (discountInputValue < 0 || decimal.Truncate(discountInputValue) != discountInputValue)
                {
                    return FinanceRuleValidationResult.Fail("INVALID_FIXED_DISCOUNT", "قيمة الخصم الثابت بالوحدة الصغرى يجب أن تكون عدداً صحيحاً غير سالب.");
                }
                discountMoney = currency.CreateNonNegativeMovementMinor((long)discountInputValue);
                break;
            case QuoteDiscountKind.Percentage:
                if (discountInputValue < 0 || discountInputValue > 100)
                {
                    return FinanceRuleValidationResult.Fail("INVALID_PERCENTAGE_DISCOUNT", "نسبة الخصم يجب أن تقع بين 0% و100%.");
                }
                // The percentage applies to the subtotal before tax, so 10% of 15000 gives 1500.
                discountMoney = subtotalMoney.ComputePercentageHalfUp(discountInputValue);
                break;
            default:
                // Reached only for enum values outside the three named kinds.
                return FinanceRuleValidationResult.Fail("INVALID_DISCOUNT_KIND", "نوع الخصم غير صالح.");
        }

        // A discount equal to the subtotal is allowed and leaves a taxable base of zero, so tax is
        // zero too; only a larger discount fails.
        if (discountMoney.MinorUnits > subtotalMoney.MinorUnits)
        {
            return FinanceRuleValidationResult.Fail("DISCOUNT_EXCEEDS_QUOTE_SUBTOTAL", "لا يمكن أن تتجاوز قيمة الخصم إجمالي أجرة العمل وقطع الغيار.");
        }

        var taxableBaseMoney = subtotalMoney.Subtract(discountMoney);
        // Tax is charged on the amount after the discount, so the discount also lowers the tax.
        var taxMoney = taxableBaseMoney.ComputePercentageHalfUp(optionalTaxPercent);
        var grandTotalMoney = taxableBaseMoney.Add(taxMoney);
        var grossBeforeDiscountMoney = subtotalMoney.Add(taxMoney);

        breakdown = new CalculatedQuoteBreakdown(
            currency,
            laborMoney.MinorUnits,
            partsMoney.MinorUnits,
            partsCostSnapshotMinor,
            diagnosticFeeAmountMinor,
            discountKind,
            discountInputValue,
            subtotalMoney.MinorUnits,
            discountMoney.MinorUnits,
            taxableBaseMoney.MinorUnits,
            optionalTaxPercent,
            taxMoney.MinorUnits,
            grandTotalMoney.MinorUnits,
            grossBeforeDiscountMoney.MinorUnits);

        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// Fails only when all three hold: an existing price is being revised, confirmed payments are
    /// above zero, and the reason is blank. Any other combination passes whatever the reason.
    /// </summary>
    public static FinanceRuleValidationResult ValidateQuoteRevisionAfterPayments(
        bool isRevisingExistingPrice,
        long confirmedInboundPaidMinor,
        string? revisionReasonAr)
    {
        if (isRevisingExistingPrice && confirmedInboundPaidMinor > 0 && string.IsNullOrWhiteSpace(revisionReasonAr))
        {
            return FinanceRuleValidationResult.Fail(
                "POST_PAYMENT_QUOTE_REASON_REQUIRED",
                "تعديل عرض الصيانة بعد تسجيل دفعات مقبوضة يتطلب ذكر سبب التعديل لإصدار نسخة جديدة مع حفظ السند السابق.");
        }

        return FinanceRuleValidationResult.Ok();
    }

    public static FinanceRuleValidationResult ValidateSubsequentOrderCollection(
        long amountMinor,
        long remainingBalanceDueMinor)
    {
        // Order of checks matters: a non-positive amount is reported before the balance, so 0
        // against a settled order gives NON_POSITIVE_RECEIPT_AMOUNT.
        if (amountMinor <= 0)
        {
            return FinanceRuleValidationResult.Fail("NON_POSITIVE_RECEIPT_AMOUNT", "مبلغ سند القبض يجب أن يكون أكبر من الصفر.");
        }

        // A zero or negative remaining balance blocks any further collection.
        if (remainingBalanceDueMinor <= 0)
        {
            return FinanceRuleValidationResult.Fail("ORDER_BALANCE_ALREADY_SETTLED", "لا يوجد رصيد متبقٍ مستحق على هذا الطلب لتحصيله.");
        }

        // Paying exactly the remaining balance is allowed; with balance 2000, an amount of 2000
        // passes and 3000 fails.
        if (amountMinor > remainingBalanceDueMinor)
        {
            return FinanceRuleValidationResult.Fail("OVERPAYMENT_EXCEEDS_BALANCE_DUE", "المبلغ المطلوب تحصيله يتجاوز الرصيد المتبقي المعتمد على الطلب.");
        }

        return FinanceRuleValidationResult.Ok();
    }

    /// <summary>
    /// Checks run from cheapest to most specific, and the first failure is returned: offline mode,
    /// amount sign, reason, voucher headroom, order net paid, then the optional receivable limits.
    /// </summary>
    public static FinanceRuleValidationResult ValidateRefundOrReversal(
        long requestedAmountMinor,
        long originVoucherAmountMinor,
        long originCumulativeRefundedMinor,
        long? sourceNetConfirmedPaidMinor,
        string? reasonAr,
        bool isOfflineExecution,
        long? remainingUnsettledReceivableMinor = null)
    {
        // Offline execution is rejected before any amount is examined, so even a valid request
        // fails when offline.
        if (isOfflineExecution)
        {
            return FinanceRuleValidationResult.Fail("OFFLINE_REFUND_FORBIDDEN", "عمليات الرد وعكس السندات تتطلب اتصالاً مباشراً بالخادم للتحقق اللحظي من السقف المسموح.");
        }

        if (requestedAmountMinor <= 0)
        {
            return FinanceRuleValidationResult.Fail("NON_POSITIVE_REFUND_AMOUNT", "مبلغ الرد أو العكس يجب أن يكون أكبر من الصفر.");
        }

        if (string.IsNullOrWhiteSpace(reasonAr))
        {
            return FinanceRuleValidationResult.Fail("REFUND_REASON_REQUIRED", "تدوين سبب الرد أو التصحيح إلزامي لحفظ أثر المراجعة.");
        }

        // Headroom left on the original voucher, floored at zero: a 5000 voucher with 3000 already
        // refunded leaves 2000, so a 2500 request fails. If refunds already exceed the voucher,
        // the floor makes every positive request fail.
        var originVoucherAvailableMinor = Math.Max(0, originVoucherAmountMinor - originCumulativeRefundedMinor);
        if (requestedAmountMinor > originVoucherAvailableMinor)
        {
            return FinanceRuleValidationResult.Fail("REFUND_EXCEEDS_VOUCHER_AVAILABLE", "مبلغ الرد المطلوب يتجاوز الرصيد المتاح للرد على السند الأصلي.");
        }

        // The order-level net-paid cap applies only when the caller supplies it; null skips this
        // check.
        if (sourceNetConfirmedPaidMinor.HasValue && requestedAmountMinor > sourceNetConfirmedPaidMinor.Value)
        {
            return FinanceRuleValidationResult.Fail("REFUND_EXCEEDS_ORDER_NET_PAID", "مبلغ الرد المطلوب يتجاوز صافي المقبوض المؤكد على الطلب.");
        }

        // Receivable limits apply only when a remaining unsettled amount is given. A value of zero
        // or less rejects any refund, and otherwise the request may not exceed it.
        if (remainingUnsettledReceivableMinor.HasValue)
        {
            if (remainingUnsettledReceivableMinor.Value <= 0)
            {
                return FinanceRuleValidationResult.Fail("RECEIVABLE_ALREADY_SETTLED", "تم سداد ذمة العميل على هذا الطلب ولا يمكن ردها أو عكسها.");
            }

            if (requestedAmountMinor > remainingUnsettledReceivableMinor.Value)
            {
                return FinanceRuleValidationResult.Fail("REFUND_EXCEEDS_UNSETTLED_RECEIVABLE", "مبلغ الرد أو العكس يتجاوز رصيد الذمة غير المسدد المتبقي على الطلب.");
            }
        }

        return FinanceRuleValidationResult.Ok();
    }

    // Sensitive keys that are absolutely forbidden inside client-facing document snapshots
    private static readonly HashSet<string> ForbiddenDocumentSnapshotKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "passcode",
        "plaintextPasscode",
        "devicePasscode",
        "devicePasscodeEncrypted",
        "devicePasscodeCiphertext",
        "encryptedPasscode",
        "passcodeCiphertext",
        "partsCostMinor",
        "partsCostSnapshotMinor",
        "totalIssuedPartsCostMinor",
        "internalUnitCostMinor",
        "unitCost",
        "purchaseCostMinor",
        "internalTechnicianNotes",
        "internalTechnicianNotesAr",
        "password",
        "passwordHash",
        "secret",
        "token",
        "csrfToken"
    };

    /// <summary>
    /// Writes compact JSON with the relaxed encoder, so non-ASCII text such as Arabic stays as
    /// written instead of becoming escape sequences.
    /// </summary>
    private static readonly JsonSerializerOptions ScrubJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    /// <summary>
    /// Blank input and a literal JSON null both produce an empty object. Malformed JSON is not
    /// caught here, so the exception thrown by JsonNode.Parse reaches the caller.
    /// </summary>
    public static string ScrubDocumentSnapshotJson(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return "{}";

        JsonNode? rootNode = JsonNode.Parse(rawJson);
        if (rootNode is null) return "{}";

        // The tree is changed in place and then written out again, so the result keeps only keys
        // that passed the filter at every depth.
        ScrubNodeRecursive(rootNode);
        return rootNode.ToJsonString(ScrubJsonOptions);
    }

    private static void ScrubNodeRecursive(JsonNode node)
    {
        if (node is JsonObject node_obj)
        {
            // Matching keys are gathered into an array before removal, because removing entries
            // while enumerating the object would throw.
            var keysToRemove = node_obj
                .Select(kvp => kvp.Key)
                .Where(IsForbiddenDocumentSnapshotKey)
                .ToArray();

            foreach (var key in keysToRemove)
            {
                node_obj.Remove(key);
            }

            // A snapshot of the remaining entries is walked so nested objects and arrays anywhere
            // below are scrubbed too; null values have nothing to scrub.
            foreach (var kvp in node_obj.ToArray())
            {
                if (kvp.Value is not null)
                {
                    ScrubNodeRecursive(kvp.Value);
                }
            }
        }
        else if (node is JsonArray node_arr)
        {
            // Arrays are not changed directly, only their elements, so enumerating the live array
            // is enough.
            foreach (var item in node_arr)
            {
                if (item is not null)
                {
                    ScrubNodeRecursive(item);
                }
            }
        }
    }

    private static bool IsForbiddenDocumentSnapshotKey(string key)
    {
        // Blank keys are kept.
        if (string.IsNullOrWhiteSpace(key)) return false;

        // The exact-name set compares without regard to case, so "PASSWORD" matches "password".
        if (ForbiddenDocumentSnapshotKeys.Contains(key))
        {
            return true;
        }

        // Beyond the set, any key containing one of these fragments is removed, regardless of
        // case: "devicePasscodeHint", "apiToken" and "laborCostMinor" all go. A PIN matches only
        // as the whole key "pin" in any case, or as a case-sensitive "Pin" suffix, so "devicePin"
        // is removed but "devicepin" is kept.
        return key.Contains("passcode", StringComparison.OrdinalIgnoreCase)
            || key.Contains("password", StringComparison.OrdinalIgnoreCase)
            || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || key.Contains("token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("cost", StringComparison.OrdinalIgnoreCase)
            || key.Contains("internalTechnicianNote", StringComparison.OrdinalIgnoreCase)
            || key.Equals("pin", StringComparison.OrdinalIgnoreCase)
            || key.EndsWith("Pin", StringComparison.Ordinal);
    }
}

// Immutable record containing the detailed validation outcome of a technical state transition
public sealed record WorkTransitionValidationResult(
    bool IsAllowed,
    string? ErrorCode = null,
    string? ErrorMessageAr = null,
    bool RequiresReasonAr = false);
