/*
 * One received line per variant, with its quantity and received serial strings.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record StockTransferLineReceiveRequest(
    Guid VariantId,
    int ReceivedQuantity,
    IReadOnlyList<string> ReceivedSerials);
