/*
 * Request and response records for collecting a repair-order receipt and for adjusting or
 * refunding a voucher. Each response returns the affected vouchers together with the order's
 * financial summary and a document snapshot.
 */
using Dratelin.Contracts.Repairs;

namespace Dratelin.Contracts.Finance;

/// <summary>
/// Only AmountMinor is required. Unset fields default to a confirmed cash receipt from the web
/// channel.
/// </summary>
public sealed record CollectRepairOrderReceiptRequest(
    long AmountMinor,
    string PaymentMethodCode = "CASH",
    string? ExternalReference = null,
    Guid? CashBoxId = null,
    string? DescriptionAr = null,
    string SettlementStatusCode = "CONFIRMED",
    DateTimeOffset? OccurredAtUtc = null,
    string SourceChannel = "WEB");

public sealed record RepairOrderVoucherMutationResponseContract(
    FinancialVoucherContract Voucher,
    RepairFinancialSummaryContract OrderFinancialSummary,
    DocumentSnapshotContract DocumentSnapshot);

/// <summary>
/// The adjustment kind, amount and Arabic reason have no defaults and must always be supplied.
/// </summary>
public sealed record AdjustOrRefundVoucherRequest(
    string AdjustmentKindCode,
    long AmountMinor,
    string ReasonAr,
    string? PaymentMethodOverrideCode = null,
    string? ExternalReference = null,
    Guid? CashBoxId = null,
    bool IsOfflineExecution = false,
    string SourceChannel = "WEB");

/// <summary>
/// Returns the new adjustment voucher alongside the origin voucher it was issued against.
/// </summary>
public sealed record VoucherAdjustmentResponseContract(
    FinancialVoucherContract AdjustmentVoucher,
    FinancialVoucherContract OriginVoucher,
    RepairFinancialSummaryContract OrderFinancialSummary,
    DocumentSnapshotContract DocumentSnapshot);
