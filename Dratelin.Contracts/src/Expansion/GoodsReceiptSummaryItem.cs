/*
 * Immutable summary of one goods receipt, with its UTC receipt time and received item count.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record GoodsReceiptSummaryItem(
    Guid ReceiptId,
    string ReceiptNumber,
    DateTimeOffset ReceivedAtUtc,
    int ReceivedItemsCount,
    bool IsFullReceipt);
