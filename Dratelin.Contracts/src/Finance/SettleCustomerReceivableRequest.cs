/*
 * Immutable request and response records for paying down a customer's receivable from a cash box,
 * with money held as long integers.
 */
namespace Dratelin.Contracts.Finance;

public sealed record SettleCustomerReceivableRequest(
    Guid OperationId,
    Guid CashBoxId,
    string PaymentMethodCode,
    long PaymentAmountMinor,
    string? ExternalReference = null,
    Guid? ExplicitSourceId = null,
    string? NotesAr = null
);

public sealed record CustomerReceivableSettlementResponseContract(
    Guid VoucherId,
    string? VoucherNumber,
    Guid MovementId,
    string MovementNumber,
    long AmountMinor,
    string PaymentMethodCode,
    long RemainingCustomerBalanceMinor,
    string MessageAr
);
