/*
 * Immutable records form a read-only snapshot of one order for a customer, holding its quotation
 * lines as a nested record list and its amounts as integers beside a currency string.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Portal;

public sealed record CustomerTrackingViewResponse(
    Guid OrderId,
    string OrderNumber,
    string CustomerName,
    string DeviceSummary,
    string IssueDescription,
    string StatusArabic,
    DateTime ReceivedAtUtc,
    DateTime? ExpectedDeliveryDateUtc,
    string? PublicNotesAr,
    string? WarrantyNotesAr,
    IReadOnlyList<CustomerFacingQuoteItemDto> QuotationItems,
    long QuotationTotalMinor,
    long AdvancePaymentMinor,
    long RemainingBalanceMinor,
    string Currency,
    bool QuotationPendingApproval,
    int QuotationVersion);

/// <summary>
/// One quotation line, with quantity and unit price kept separately and no line total stored.
/// </summary>
public sealed record CustomerFacingQuoteItemDto(
    string DescriptionAr,
    int Quantity,
    long UnitPriceMinor);
