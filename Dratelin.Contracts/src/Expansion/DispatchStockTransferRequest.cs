/*
 * Carries a stock dispatch request with its source location, destination branch, destination
 * location and transfer lines.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record DispatchStockTransferRequest(
    Guid SourceLocationId,
    Guid DestinationBranchId,
    Guid DestinationLocationId,
    IReadOnlyList<StockTransferLineRequest> Lines);
