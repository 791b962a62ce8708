/*
 * An immutable positional record that carries one product variant's inventory summary, including
 * its identifiers, display names, pricing and price-floor settings, stock quantities, costs,
 * margins and row versions, with no behaviour of its own.
 */
using System;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// ProductRowVersion defaults to 1, so callers can omit it, and it must stay last because optional
/// positional parameters follow required ones.
/// </summary>
public sealed record InventoryItemSummaryContract(
    Guid ProductId,
    Guid VariantId,
    string ProductCode,
    string Sku,
    string NormalizedSku,
    string NameAr,
    string VariantTitleAr,
    string CategoryNameAr,
    string BrandNameAr,
    string BaseUnitCode,
    string TrackingModeCode,
    string TrackingModeLabelAr,
    string? Barcode,
    string? NormalizedBarcode,
    long SalePriceMinor,
    string PriceFloorKindCode,
    long? PriceFloorFixedMinor,
    decimal? PriceFloorMinMarginPercent,
    int ReorderPoint,
    int OnHandSellableQuantity,
    int ReservedSellableQuantity,
    int AvailableSellableQuantity,
    int QuarantineQuantity,
    bool IsLowStock,
    bool IsArchived,
    decimal? MovingAverageUnitCostMinor,
    decimal? ReferenceUnitCostMinor,
    long? UnitMarginMinor,
    decimal? UnitMarginPercent,
    long BalanceRowVersion,
    long VariantRowVersion,
    DateTimeOffset UpdatedAtUtc,
    long ProductRowVersion = 1L);
