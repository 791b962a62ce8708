/*
 * Positional records carrying billing data: time-bounded subscription grants for a tenant, with an
 * optional quota override value, invoices whose money fields are all long integers, and a request
 * that names only the price quote an invoice should be created from.
 */
using System;

namespace Dratelin.Contracts.Billing;

public sealed record SubscriptionGrantDto(
    Guid GrantId,
    Guid TenantId,
    string GrantType,
    string ReasonAr,
    string? ResourceKind,
    long? QuotaOverrideValue,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset EndsAtUtc,
    bool IsActive);

/// <summary>
/// No money field here has a fractional part, and the record has no code linking the subtotal,
/// discount, tax and total fields.
/// </summary>
public sealed record BillingInvoiceDto(
    Guid InvoiceId,
    Guid TenantId,
    string InvoiceNumber,
    Guid? PriceQuoteId,
    Guid PlanId,
    Guid PlanVersionId,
    string BillingCycle,
    long BasePriceMinor,
    long AddonsPriceMinor,
    long SubtotalMinor,
    long DiscountAmountMinor,
    long TaxAmountMinor,
    long TotalAmountMinor,
    string CurrencyCode,
    string Status,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset DueAtUtc,
    DateTimeOffset? PaidAtUtc,
    string? Notes);

public sealed record CreateInvoiceFromQuoteRequest(Guid PriceQuoteId);
