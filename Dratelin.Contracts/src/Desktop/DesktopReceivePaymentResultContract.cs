/*
 * Immutable payment-receipt result reporting the received amount and remaining order and cash
 * balances, all in minor units.
 */
namespace Dratelin.Contracts.Desktop;

public sealed record DesktopReceivePaymentResultContract(
    bool Succeeded,
    Guid ReceiptId,
    Guid OperationId,
    string VoucherNumber,
    long AmountMinor,
    long RemainingOrderBalanceMinor,
    long RemainingCashPerOrderMinor,
    long RemainingCashWindowMinor,
    string MessageAr);
