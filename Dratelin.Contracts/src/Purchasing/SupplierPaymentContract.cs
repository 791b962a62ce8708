namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// عقد مدفوعات المورّد.
/// </summary>
public sealed record SupplierPaymentContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid SupplierId,
    string SupplierName,
    string PaymentNumber,
    string PaymentMethodCode,
    string PaymentMethodLabelAr,
    string? ExternalReference,
    string CurrencyCode,
    int MinorUnitScale,
    long? AmountMinor,
    long? AppliedToPurchasesMinor,
    long? AppliedToOpeningBalanceMinor,
    Guid CashBoxId,
    Guid? CashShiftId,
    Guid FinancialMovementId,
    Guid FinancialVoucherId,
    Guid DocumentSnapshotId,
    string? NotesAr,
    DateTimeOffset PaidAtUtc,
    IReadOnlyList<SupplierPaymentAllocationSummaryContract> Allocations,
    long RowVersion);
