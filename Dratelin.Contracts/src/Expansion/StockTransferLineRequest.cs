/*
 * One stock transfer line: a variant, a quantity and optional serials.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record StockTransferLineRequest(
    Guid VariantId,
    int Quantity,
    IReadOnlyList<string>? Serials);
