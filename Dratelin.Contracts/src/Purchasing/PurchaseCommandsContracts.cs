/*
 * Record types for a supplier payment command and its outcome: PaySupplierRequest carries the
 * amount in minor units as a long, an optional cash box, and optional explicit per-purchase splits
 * given as ExplicitPurchasePaymentAllocationRequest items.
 */
using System.Collections.Generic;

namespace Dratelin.Contracts.Purchasing;

public sealed record ExplicitPurchasePaymentAllocationRequest(
    Guid PurchaseId,
    long AmountMinor);

public sealed record PaySupplierRequest(
    Guid OperationId,
    Guid SupplierId,
    string PaymentMethodCode,
    long AmountMinor,
    Guid? CashBoxId = null,
    string? ExternalReference = null,
    string? NotesAr = null,
    bool AllocateOpeningBalanceFirst = false,
    IReadOnlyList<ExplicitPurchasePaymentAllocationRequest>? Allocations = null);

/// <summary>
/// PurchaseId and PurchaseNumber are nullable and sit beside a flag for opening-balance
/// allocations.
/// </summary>
public sealed record SupplierPaymentAllocationSummaryContract(
    Guid Id,
    Guid SupplierPaymentId,
    string PaymentNumber,
    Guid? PurchaseId,
    string? PurchaseNumber,
    bool IsOpeningBalanceAllocation,
    long? AllocatedAmountMinor,
    DateTimeOffset PaidAtUtc);
