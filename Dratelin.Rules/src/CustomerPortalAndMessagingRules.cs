using System.Text.Json;

namespace Dratelin.Rules;

/// <summary>
/// Pure, database-agnostic, synchronous evaluation rules for the Customer Portal,
/// Public Tracking Grants, Quotation Approvals, Notification Delivery, and Recurring Renewal Consent.
/// </summary>
public static class CustomerPortalAndMessagingRules
{
    /// <summary>
    /// Canonical maximum number of uses for a standard tracking grant/token.
    /// </summary>
    public const int DefaultMaxTrackingUses = 50;

    /// <summary>
    /// Standard lifetime of a tracking grant.
    /// </summary>
    public static readonly TimeSpan DefaultTrackingGrantLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Validates whether a TrackingGrant is valid and eligible for use.
    /// </summary>
    /// <param name="grantExists">Whether the grant record was successfully fetched.</param>
    /// <param name="statusValue">The numeric value of the grant status (1 = Active, 2 = Consumed, 3 = Revoked, 4 = Expired).</param>
    /// <param name="expiresAtUtc">UTC timestamp of grant expiry.</param>
    /// <param name="useCount">Current number of times the grant has been used.</param>
    /// <param name="maxUses">Maximum permitted uses.</param>
    /// <param name="grantOrderId">The order the grant was issued for.</param>
    /// <param name="requestedOrderId">The order ID requested by the portal visitor.</param>
    /// <param name="nowUtc">The evaluation timestamp.</param>
    /// <returns>A <see cref="GrantValidationResult"/> with the evaluation outcome.</returns>
    public static GrantValidationResult ValidateTrackingGrant(
        bool grantExists,
        int statusValue,
        DateTime expiresAtUtc,
        int useCount,
        int maxUses,
        Guid grantOrderId,
        Guid requestedOrderId,
        DateTime nowUtc)
    {
        if (!grantExists)
        {
            return new GrantValidationResult(false, "رابط المتابعة غير صحيح أو غير موجود.", "GRANT_NOT_FOUND");
        }

        // Order of checks sets which code is reported: revoked wins over consumed, and both win
        // over expiry and use count. A status outside 1..4 is not refused here and falls through
        // to the later checks.
        if (statusValue == 3)
        {
            return new GrantValidationResult(false, "تم إلغاء صلاحية رابط المتابعة من قِبل إدارة المركز.", "GRANT_REVOKED");
        }

        if (statusValue == 2)
        {
            return new GrantValidationResult(false, "تم استهلاك رابط المتابعة ولم يعد متاحًا للاستخدام.", "GRANT_CONSUMED");
        }

        // The clock check runs even when the stored status is still Active (1), so a grant past
        // expiry is refused before its status is updated. Expiry is inclusive: expiresAtUtc equal
        // to nowUtc already counts as expired.
        if (statusValue == 4 || expiresAtUtc <= nowUtc)
        {
            return new GrantValidationResult(false, "انتهت صلاحية رابط المتابعة المحدد.", "GRANT_EXPIRED");
        }

        // Rejects once useCount reaches maxUses, so maxUses 50 allows counts 0..49. A maxUses of
        // zero or below refuses every use.
        if (useCount >= maxUses)
        {
            return new GrantValidationResult(false, "تم تجاوز الحد الأقصى لمرات استخدام رابط المتابعة.", "GRANT_MAX_USES_EXCEEDED");
        }

        // Guid.Empty on either side skips the order match, so a grant with no order id passes for
        // any requested order, and an empty requested id passes for any grant.
        if (grantOrderId != Guid.Empty && requestedOrderId != Guid.Empty && grantOrderId != requestedOrderId)
        {
            return new GrantValidationResult(false, "رابط المتابعة لا يطابق طلب الصيانة المحدد.", "GRANT_ORDER_MISMATCH");
        }

        return new GrantValidationResult(true, null, null);
    }

    /// <summary>
    /// Redacts a RepairOrder into a customer-safe DTO, returning only customer-facing
    /// quotation lines and the computed subtotal and outstanding balance.
    /// </summary>
    public static RedactedCustomerTrackingData RedactRepairOrderForCustomer(
        Guid orderId,
        string orderNumber,
        string customerName,
        string deviceBrand,
        string deviceModel,
        string issueDescription,
        string statusArabic,
        DateTime createdAtUtc,
        DateTime? expectedDeliveryDateUtc,
        string? publicNotesAr,
        string? warrantyNotesAr,
        IReadOnlyList<CustomerFacingQuoteItem>? quotationItems,
        long advancePaymentMinor,
        string currency)
    {
        // Minor units (for example, cents) keep money in whole numbers. A null list gives no items
        // and a subtotal of 0.
        long total = 0;
        var itemsCopy = new List<CustomerFacingQuoteItem>();

        if (quotationItems is not null)
        {
            foreach (var item in quotationItems)
            {
                // Only description, quantity and unit price are copied into new items. The sum has
                // no overflow check, and a negative quantity or price lowers the subtotal.
                total += item.UnitPriceMinor * item.Quantity;
                itemsCopy.Add(new CustomerFacingQuoteItem(item.DescriptionAr, item.Quantity, item.UnitPriceMinor));
            }
        }

        // The balance never goes below zero. With a subtotal of 10000 and an advance of 15000 it
        // shows 0, while the advance is still reported as 15000.
        var balance = Math.Max(0L, total - advancePaymentMinor);

        return new RedactedCustomerTrackingData(
            OrderId: orderId,
            OrderNumber: orderNumber,
            CustomerName: customerName,
            DeviceSummary: (deviceBrand + " " + deviceModel).Trim(),
            IssueDescription: issueDescription,
            StatusArabic: statusArabic,
            CreatedAtUtc: createdAtUtc,
            ExpectedDeliveryDateUtc: expectedDeliveryDateUtc,
            PublicNotesAr: publicNotesAr,
            WarrantyNotesAr: warrantyNotesAr,
            QuotationItems: itemsCopy,
            QuoteSubtotalMinor: total,
            AdvancePaymentMinor: advancePaymentMinor,
            OutstandingBalanceMinor: balance,
            Currency: currency);
    }

    /// <summary>
    /// Validates whether a client can submit an acceptance or rejection of a quotation based on versioning.
    /// </summary>
    public static QuotationDecisionResult ValidateQuotationDecision(
        bool quotationPendingCustomerApproval,
        int activeQuotationVersion,
        int submittedQuotationVersion,
        bool isAccepted)
    {
        if (!quotationPendingCustomerApproval)
        {
            return new QuotationDecisionResult(false, "عرض السعر الحالي ليس بانتظار موافقة العميل.", "QUOTATION_NOT_PENDING");
        }

        // Only an exact version match is accepted, so a stale or future version is refused. The
        // isAccepted flag does not change the outcome.
        if (submittedQuotationVersion != activeQuotationVersion)
        {
            return new QuotationDecisionResult(false, "تم تحديث عرض السعر بإصدار أحدث، يرجى مراجعة العرض الأخير.", "QUOTATION_VERSION_OUTDATED");
        }

        return new QuotationDecisionResult(true, null, null);
    }

    /// <summary>
    /// Formats an arbitrary arabic text template using a set of dynamic parameters.
    /// Safe substitution independent of regex compiler differences.
    /// </summary>
    public static string FormatMessageTemplate(string templateText, IReadOnlyDictionary<string, string>? parameters)
    {
        // A template that is null, empty or only whitespace always yields empty text, even when
        // parameters are given.
        if (string.IsNullOrWhiteSpace(templateText))
        {
            return string.Empty;
        }

        string formatted = templateText;
        if (parameters is not null)
        {
            foreach (var param in parameters)
            {
                string key = "{" + param.Key + "}";
                // Parameters are applied one after another on the growing result, so a value that
                // itself contains "{Other}" can be replaced by a later parameter. Dictionary
                // enumeration order decides which. Key matching ignores case and a null value
                // becomes empty text.
                formatted = formatted.Replace(key, param.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }
        }

        return formatted;
    }

    /// <summary>
    /// Validates whether a recurring billing cycle is eligible to charge a customer's tokenized card.
    /// </summary>
    public static RecurringEligibilityResult ValidateRecurringRenewalEligibility(
        int consentStatus,
        DateTime nextBillingDateUtc,
        DateTime nowUtc,
        long amountMinor,
        string? cardToken)
    {
        if (consentStatus == 3)
        {
            return new RecurringEligibilityResult(false, "تم إلغاء موافقة التجديد الدوري للبطاقة.", "CONSENT_REVOKED");
        }

        if (consentStatus == 2)
        {
            return new RecurringEligibilityResult(false, "موافقة التجديد الدوري متوقفة مؤقتًا.", "CONSENT_PAUSED");
        }

        // Any status other than 1 is refused. The more specific codes for 3 and 2 are checked
        // first, and every other value gets CONSENT_NOT_ACTIVE.
        if (consentStatus != 1)
        {
            return new RecurringEligibilityResult(false, "موافقة التجديد الدوري غير نشطة.", "CONSENT_NOT_ACTIVE");
        }

        if (string.IsNullOrWhiteSpace(cardToken))
        {
            return new RecurringEligibilityResult(false, "معرّف البطاقة المحفوظة غير متاح.", "CARD_TOKEN_MISSING");
        }

        if (amountMinor <= 0)
        {
            return new RecurringEligibilityResult(false, "مبلغ التجديد الدوري غير صالح.", "INVALID_AMOUNT");
        }

        // Charging is allowed on the billing instant itself and at any later time, so an overdue
        // cycle is still eligible.
        if (nextBillingDateUtc > nowUtc)
        {
            return new RecurringEligibilityResult(false, "لم يحن موعد التجديد الدوري بعد.", "BILLING_DATE_NOT_REACHED");
        }

        return new RecurringEligibilityResult(true, null, null);
    }

    /// <summary>
    /// Calculates the next monthly or annual billing cycle date.
    /// </summary>
    public static DateTime CalculateNextBillingDate(DateTime currentBillingDateUtc, bool isAnnual)
    {
        // AddMonths and AddYears clamp to the month's last day. A billing date of Jan 31 gives Feb
        // 28 or 29, and chaining from that result keeps the 28th or 29th after that.
        return isAnnual ? currentBillingDateUtc.AddYears(1) : currentBillingDateUtc.AddMonths(1);
    }
}

/// <summary>
/// Standardized validation result record for tracking grants.
/// </summary>
public readonly record struct GrantValidationResult(
    bool IsValid,
    string? ErrorMessageAr,
    string? ErrorCode);

/// <summary>
/// Common customer-facing quote components.
/// </summary>
public sealed record CustomerFacingQuoteItem(
    string DescriptionAr,
    int Quantity,
    long UnitPriceMinor);

/// <summary>
/// Customer-safe view of a repair order: no internal notes, costs or staff data.
/// </summary>
public sealed record RedactedCustomerTrackingData(
    Guid OrderId,
    string OrderNumber,
    string CustomerName,
    string DeviceSummary,
    string IssueDescription,
    string StatusArabic,
    DateTime CreatedAtUtc,
    DateTime? ExpectedDeliveryDateUtc,
    string? PublicNotesAr,
    string? WarrantyNotesAr,
    IReadOnlyList<CustomerFacingQuoteItem> QuotationItems,
    long QuoteSubtotalMinor,
    long AdvancePaymentMinor,
    long OutstandingBalanceMinor,
    string Currency);

/// <summary>
/// Standardized decision validation result record.
/// </summary>
public readonly record struct QuotationDecisionResult(
    bool IsValid,
    string? ErrorMessageAr,
    string? ErrorCode);

/// <summary>
/// Standardized result record for recurring eligibility checks.
/// </summary>
public readonly record struct RecurringEligibilityResult(
    bool IsEligible,
    string? ErrorMessageAr,
    string? ErrorCode);
