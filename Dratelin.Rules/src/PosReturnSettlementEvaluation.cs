namespace Dratelin.Rules;

/// <summary>
/// Pure, stateless calculation result for return settlement refund routing.
/// </summary>
/// <param name="ReturnTotalMinor">The gross return valuation in integer BDT paisa.</param>
/// <param name="ReceivableOffsetMinor">The portion routed to the customer receivable ledger.</param>
/// <param name="ExchangeCreditAppliedMinor">The portion retained as exchange/opening credit on the replacement sale document.</param>
/// <param name="NetCustomerPayableDifferenceMinor">The portion representing the amount the customer actually pays.</param>
/// <param name="NetDisbursableRefundMinor">The portion representing the liquid cash/card/mfs payout to the customer.</param>
public sealed record PosReturnSettlementEvaluation(
    long ReturnTotalMinor,
    long ReceivableOffsetMinor,
    long ExchangeCreditAppliedMinor,
    long NetCustomerPayableDifferenceMinor,
    long NetDisbursableRefundMinor);
