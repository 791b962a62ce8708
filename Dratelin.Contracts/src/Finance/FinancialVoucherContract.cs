/*
 * Defines an immutable, positional record that carries one financial voucher's identifiers,
 * amounts and labels as plain data.
 */
namespace Dratelin.Contracts.Finance;

using System;

/// <summary>
/// Record equality compares every field. No check ties AmountMinor, CumulativeRefundedMinor and
/// RemainingRefundableMinor together. Amounts are whole minor units; for example, a MinorUnitScale
/// of 2 makes an AmountMinor of 1250 read as 12.50.
/// </summary>
public sealed record FinancialVoucherContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string VoucherTypeCode,
    string VoucherTypeLabelAr,
    string VoucherNumber,
    string SourceTypeCode,
    Guid SourceId,
    Guid? CustomerId,
    Guid FinancialMovementId,
    Guid? OriginVoucherId,
    Guid CashBoxId,
    Guid? CashShiftId,
    string PaymentMethodCode,
    string PaymentMethodLabelAr,
    bool AffectsPhysicalCashCount,
    string ExternalReference,
    string CurrencyCode,
    int MinorUnitScale,
    long AmountMinor,
    long CumulativeRefundedMinor,
    long RemainingRefundableMinor,
    string SettlementStatusCode,
    string SettlementStatusLabelAr,
    Guid DocumentSnapshotId,
    string DescriptionAr,
    string ReasonAr,
    Guid ActorUserId,
    Guid? ApproverUserId,
    Guid OperationId,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset PostedAtUtc,
    long Version);
