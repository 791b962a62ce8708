/*
 * Immutable records describing purchase lines and goods receipts, with money held as whole minor
 * units in long and per-unit cost as decimal. A receipt holds its lines, and each receipt line
 * points back to a purchase line by PurchaseLineId.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Purchasing;

public sealed record PurchaseLineContract(
    Guid Id,
    int LineNumber,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    string TrackingModeCode,
    int OrderedQuantity,
    int ReceivedQuantity,
    int ReturnedQuantity,
    int ReturnableQuantity,
    long? UnitCostMinor,
    long? LineDiscountMinor,
    long? LineNetMinor,
    decimal? EffectiveUnitCostMinorDecimal,
    IReadOnlyList<string> SerialNumbers,
    Guid StockMovementId);

/// <summary>
/// Quantity here is this receipt's count, separate from the purchase line's running totals.
/// </summary>
public sealed record GoodsReceiptLineContract(
    Guid Id,
    Guid PurchaseLineId,
    Guid VariantId,
    int ReceivedQuantity,
    decimal? EffectiveUnitCostMinorDecimal,
    Guid StockMovementId,
    IReadOnlyList<string> SerialNumbers);

/// <summary>
/// IsFullReceipt is a stored flag that nothing here derives from Lines.
/// </summary>
public sealed record GoodsReceiptContract(
    Guid Id,
    Guid PurchaseId,
    string ReceiptNumber,
    bool IsFullReceipt,
    DateTimeOffset ReceivedAtUtc,
    IReadOnlyList<GoodsReceiptLineContract> Lines);
