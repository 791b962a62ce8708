/*
 * Inputs for requesting a price quote; extra counts default to zero and the coupon code to null.
 */
using System;

namespace Dratelin.Contracts.Billing;

public sealed record CreatePriceQuoteRequest(
    Guid PlanVersionId,
    string BillingCycle,
    int ExtraBranchesCount = 0,
    int ExtraSeatsCount = 0,
    string? CouponCode = null);
