/*
 * Holds a read-only summary of one point-of-sale sale as a single positional record: identifiers,
 * status, customer, payment, receivable and return figures. Monetary figures are long integers
 * carried with a currency code and an integer scale, so no decimal money values travel through it.
 */
namespace Dratelin.Contracts.Pos;

/// <summary>
/// Being a sealed positional record, two instances compare equal only when every listed member
/// matches, RowVersion included.
/// </summary>
public sealed record PosSaleSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string SaleNumber,
    string StatusCode,
    string StatusLabelAr,
    Guid? CustomerId,
    string CustomerName,
    Guid CashBoxId,
    Guid? CashShiftId,
    string CurrencyCode,
    int MinorUnitScale,
    long LinesGrossMinor,
    long LinesDiscountTotalMinor,
    long CartDiscountMinor,
    long NetTaxableMinor,
    decimal OptionalTaxPercent,
    long OptionalTaxAmountMinor,
    long GrandTotalMinor,
    long? TotalCostSnapshotMinor,
    long PaidCashMinor,
    long CashTenderedMinor,
    long CashChangeMinor,
    long PaidExternalCardMinor,
    long PaidExternalTransferMinor,
    long InitialReceivableMinor,
    long ReceivableSettledMinor,
    long ReceivableReducedByReturnMinor,
    long RemainingReceivableMinor,
    long CumulativeReturnedMinor,
    long CashRefundedMinor,
    long NonCashRefundedMinor,
    long ExchangeCreditUsedMinor,
    long RemainingReturnableAmountMinor,
    bool HasPriceFloorOverride,
    Guid? PriceOverrideApproverUserId,
    string PriceOverrideReasonAr,
    Guid? OriginExchangeReturnId,
    Guid DocumentSnapshotId,
    Guid? SalespersonEmployeeId,
    string NotesAr,
    DateTimeOffset SoldAtUtc,
    long RowVersion);
