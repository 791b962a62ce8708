/*
 * Immutable positional records carrying billing data: a per-country plan price, a plan version's
 * publish flag, and promotion coupons in read and create shapes. They hold no logic.
 */
using System;

namespace Dratelin.Contracts.Billing;

/// <summary>
/// Both prices are whole-number longs, and only the tax percent is a decimal that can take
/// fractions.
/// </summary>
public sealed record UpsertPlanCountryPriceRequest(
    string CountryCode,
    string CurrencyCode,
    long MonthlyPriceMinor,
    long AnnualPriceMinor,
    decimal SimpleTaxPercent);

public sealed record PublishPlanVersionRequest(
    bool IsPubliclyVisible);

/// <summary>
/// Holds the create request's fields plus the id, redemption and reservation counts, and the active
/// flag.
/// </summary>
public sealed record PromotionCouponDto(
    Guid CouponId,
    string CouponCode,
    string DisplayNameAr,
    string DiscountType,
    long DiscountValue,
    string CurrencyCode,
    string TargetBillingCycle,
    int MaxTotalRedemptions,
    int CurrentRedemptionsCount,
    int CurrentReservationsCount,
    int PerTenantLimit,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsActive);

public sealed record CreatePromotionCouponRequest(
    string CouponCode,
    string DisplayNameAr,
    string DiscountType,
    long DiscountValue,
    string CurrencyCode,
    string TargetBillingCycle,
    int MaxTotalRedemptions,
    int PerTenantLimit,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset ExpiresAtUtc);
