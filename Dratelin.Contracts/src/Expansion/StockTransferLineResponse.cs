/*
 * Transfer line response that sets dispatched and received quantities and serials side by side,
 * with a discrepancy quantity and a decimal unit cost.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record StockTransferLineResponse(
    Guid Id,
    Guid VariantId,
    int DispatchedQuantity,
    int ReceivedQuantity,
    int DiscrepancyQuantity,
    decimal UnitCostMinorDecimal,
    IReadOnlyList<string> DispatchedSerials,
    IReadOnlyList<string> ReceivedSerials);
