using System;

namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// List/dashboard row — classification and amounts are stored; no totals recomputed.
/// </summary>
public sealed record PurchaseSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid SupplierId,
    /// <summary>Enriched display name from the tenant supplier catalog; empty when unavailable.</summary>
    string SupplierName,
    /// <summary>Enriched supplier catalog code (e.g., external reference); empty when unavailable.</summary>
    string SupplierCode,
    string PurchaseNumber,
    string? SupplierInvoiceNumber,
    string CurrencyCode,
    int MinorUnitScale,
    string LifecycleStatusCode,
    string LifecycleStatusLabelAr,
    string SettlementModeCode,
    string SettlementModeLabelAr,
    string PayableStatusCode,
    string PayableStatusLabelAr,
    /// <summary>Present after at least one line has been added (shippable/negotiable state).</summary>
    long? LinesNetSubtotalMinor,
    long? HeaderDiscountMinor,
    long? ShippingAndFeesMinor,
    decimal OptionalTaxPercent,
    long? OptionalTaxAmountMinor,
    /// <summary>Absent until the header becomes priced.</summary>
    long? GrandTotalMinor,
    /// <summary>Cash/bank payment rows only (captured-only principal included).</summary>
    long? PaidAmountMinor,
    /// <summary>Sum of <c>ApprovedReturnDeltaMinor</c> on valid purchase returns.</summary>
    long? ReturnedPayableReductionMinor,
    /// <summary>Sum of <c>ResolvedCashRefundMinor</c> on valid purchase returns.</summary>
    long? CashRefundedFromReturnsMinor,
    /// <summary>Persisted return residue (converted to supplier credit or refunded).</summary>
    long? SupplierCreditGeneratedMinor,
    /// <summary>Absent until <c>GrandTotalMinor</c> exists; otherwise total bill payables minus return effects.</summary>
    long? RemainingPayableMinor,
    DateTimeOffset PurchaseDateUtc,
    DateTimeOffset? DueAtUtc,
    Guid DocumentSnapshotId,
    DateTimeOffset CreatedAtUtc,
    long RowVersion);
