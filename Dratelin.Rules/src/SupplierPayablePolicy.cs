/*
 * Immutable records carry the inputs and results of supplier payable rules: open purchases,
 * explicit allocations, a payment's allocation plan and outcome, and a return's resolution, with
 * every amount held as a long integer.
 */
namespace Dratelin.Rules;

public sealed record OpenPurchasePayableCandidate(
    Guid PurchaseId,
    string PurchaseNumber,
    long RemainingPayableMinor,
    DateTimeOffset ReceivedAtUtc,
    DateTimeOffset? DueAtUtc);

public sealed record ExplicitPurchaseAllocationInput(
    Guid PurchaseId,
    long AmountMinor);

/// <summary>
/// PurchaseId and PurchaseNumber are nullable, and IsOpeningBalanceAllocation marks an item applied
/// to the opening balance rather than to a purchase.
/// </summary>
public sealed record SupplierPaymentAllocationPlanItem(
    Guid? PurchaseId,
    string? PurchaseNumber,
    bool IsOpeningBalanceAllocation,
    long AllocatedAmountMinor,
    long RemainingOnTargetAfterMinor);

/// <summary>
/// IsValid with nullable error fields lets one record report either a failure or totals plus the
/// allocation list.
/// </summary>
public sealed record SupplierPaymentAllocationOutcome(
    bool IsValid,
    string? ErrorCode,
    string? ErrorMessageAr,
    long TotalPaymentAmountMinor,
    long AppliedToPurchasesMinor,
    long AppliedToOpeningBalanceMinor,
    long RemainingTotalPayableAfterMinor,
    IReadOnlyList<SupplierPaymentAllocationPlanItem> Allocations);

/// <summary>
/// Reports a return's total beside separate payable reduction, cash refund and credit memo amounts,
/// with the same validity and error fields.
/// </summary>
public sealed record SupplierReturnResolutionOutcome(
    bool IsValid,
    string? ErrorCode,
    string? ErrorMessageAr,
    long ReturnTotalMinor,
    long PayableReductionMinor,
    long CashRefundMinor,
    long SupplierCreditMemoMinor);
