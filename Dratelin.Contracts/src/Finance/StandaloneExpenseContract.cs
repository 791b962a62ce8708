namespace Dratelin.Contracts.Finance;

/// <summary>
/// Transport view of a posted standalone expense. Establishes the causal
/// chain Expense → DisbursementVoucher → CashBox → (optional) CashShift.
/// </summary>
public sealed record StandaloneExpenseContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string ExpenseNumber,
    string CategoryOrPayeeAr,
    string ReasonAr,
    string PaymentMethodCode,
    string PaymentMethodLabelAr,
    string? ExternalReference,
    string CurrencyCode,
    int MinorUnitScale,
    long AmountMinor,
    Guid CashBoxId,
    Guid? CashShiftId,
    Guid DisbursementVoucherId,
    string DisbursementVoucherNumber,
    Guid DocumentSnapshotId,
    string StatusCode,
    Guid? ReversalVoucherId,
    string? ReversalReasonAr,
    DateTimeOffset? ReversedAtUtc,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset PostedAtUtc,
    long Version);
