/*
 * Immutable positional records carrying stock transfer, partial purchase receipt and receipt
 * progress data, with no logic of their own.
 */
namespace Dratelin.Contracts.Expansion;

/// <summary>
/// The nullable receiver fields let a transfer that has been dispatched but not yet received be
/// represented.
/// </summary>
public sealed record StockTransferResponse(
    Guid Id,
    Guid TenantId,
    string TransferNumber,
    Guid SourceBranchId,
    Guid SourceLocationId,
    Guid DestinationBranchId,
    Guid DestinationLocationId,
    string Status,
    Guid DispatchedByUserId,
    DateTimeOffset DispatchedAtUtc,
    Guid? ReceivedByUserId,
    DateTimeOffset? ReceivedAtUtc,
    string DiscrepancyNotesAr,
    IReadOnlyList<StockTransferLineResponse> Lines);

public sealed record PartialReceivePurchaseLineItem(Guid PurchaseLineId, int Quantity, IReadOnlyList<string> SerialNumbers);

public sealed record ReceivePartialPurchaseGoodsRequest(Guid OperationId, IReadOnlyList<PartialReceivePurchaseLineItem> Lines);

/// <summary>
/// The record does not derive RemainingQuantity or IsFullyReceived from the totals, so whoever
/// builds it must keep them consistent.
/// </summary>
public sealed record PurchaseReceiptProgressSummary(
    Guid PurchaseId,
    string PurchaseNumber,
    bool IsFullyReceived,
    int TotalOrderedQuantity,
    int TotalReceivedQuantity,
    int RemainingQuantity,
    IReadOnlyList<GoodsReceiptSummaryItem> Receipts);
