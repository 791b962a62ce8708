/*
 * Immutable records for point-of-sale tenders and for requests that return, or exchange, lines of
 * an earlier sale.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosSaleTenderContract(
    Guid Id,
    int SequenceNumber,
    string PaymentMethodCode,
    string PaymentMethodLabelAr,
    bool AffectsPhysicalCashCount,
    long AmountMinor,
    string? ExternalReference,
    Guid FinancialMovementId,
    Guid FinancialVoucherId,
    Guid VoucherDocumentSnapshotId);

/// <summary>
/// Each line points back to an original sale line; the unit condition defaults to SELLABLE.
/// </summary>
public sealed record PosReturnLineApiInput(Guid OriginalSaleLineId, int Quantity, string UnitConditionCode = "SELLABLE");

/// <summary>
/// Refunds default to the CASH method when none is given.
/// </summary>
public sealed record CreatePosReturnOrExchangeApiRequest(
    Guid? OperationId,
    Guid? CashBoxId,
    string ReasonAr,
    IReadOnlyList<PosReturnLineApiInput> Lines,
    string RefundPaymentMethodCode = "CASH",
    string? RefundExternalReference = null,
    long? RequestedExplicitDisbursedRefundMinor = null,
    ConfirmPosSaleApiRequest? ExchangeReplacementSale = null);
