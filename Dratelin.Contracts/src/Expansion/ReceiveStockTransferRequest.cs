/*
 * Receipt request with received lines and optional discrepancy notes, which may be null.
 */
namespace Dratelin.Contracts.Expansion;

public sealed record ReceiveStockTransferRequest(
    IReadOnlyList<StockTransferLineReceiveRequest> Lines,
    string? DiscrepancyNotesAr);
