/*
 * Immutable record of a price quote that repeats the request's plan version, billing cycle and
 * extra counts, and adds plan details, amounts held as whole long values, currency, optional
 * coupon, expiry, status and creation time.
 */
using System;

namespace Dratelin.Contracts.Billing;

/// <summary>
/// Only the coupon id and code are nullable.
/// </summary>
public sealed record PriceQuoteDto(
    Guid QuoteId,
    string QuoteNumber,
    Guid TenantId,
    Guid PlanVersionId,
    string PlanCode,
    string PlanDisplayNameAr,
    string BillingCycle,
    int BaseBranchesIncluded,
    int ExtraBranchesCount,
    int ExtraSeatsCount,
    long BasePriceMinor,
    long AddonsPriceMinor,
    long DiscountAmountMinor,
    long TaxAmountMinor,
    long TotalAmountMinor,
    string CurrencyCode,
    Guid? AppliedCouponId,
    string? AppliedCouponCode,
    long ProrationCreditMinor,
    DateTimeOffset ExpiresAtUtc,
    string Status,
    DateTimeOffset CreatedAtUtc);
