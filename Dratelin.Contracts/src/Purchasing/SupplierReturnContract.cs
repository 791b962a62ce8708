/*
 * Carries one supplier return against a purchase as an immutable record: identifiers, numbers,
 * resolution mode, currency, optional amounts held as long minor-unit values beside
 * MinorUnitScale, links to movement, voucher and document snapshots, reason, time and lines.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record SupplierReturnContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid PurchaseId,
    string PurchaseNumber,
    Guid SupplierId,
    string SupplierName,
    string ReturnNumber,
    string ResolutionModeCode,
    string ResolutionModeLabelAr,
    string CurrencyCode,
    int MinorUnitScale,
    long? ReturnTotalMinor,
    long? PayableReductionMinor,
    long? CashRefundMinor,
    long? SupplierCreditMemoMinor,
    string RefundPaymentMethodCode,
    Guid? FinancialMovementId,
    Guid? FinancialVoucherId,
    Guid ReturnDocumentSnapshotId,
    Guid? CreditMemoDocumentSnapshotId,
    string ReasonAr,
    DateTimeOffset ReturnedAtUtc,
    IReadOnlyList<SupplierReturnLineContract> Lines,
    long RowVersion);
