/*
 * Request records for creating and updating an inventory catalog item; optional parameters supply
 * defaults when callers omit them.
 */
namespace Dratelin.Contracts.Inventory;

/// <summary>
/// When omitted, the price floor kind is "NONE", reorder point and opening quantity are zero, and
/// the source channel is "WEB".
/// </summary>
public sealed record CreateInventoryCatalogItemApiRequest(
    Guid? OperationId,
    string Sku,
    string NameAr,
    string? VariantTitleAr,
    string? CategoryNameAr,
    string? BrandNameAr,
    string? DescriptionAr,
    string TrackingModeCode,
    string? Barcode,
    long SalePriceMinor,
    string PriceFloorKindCode = "NONE",
    long? PriceFloorFixedMinor = null,
    decimal? PriceFloorMinMarginPercent = null,
    decimal? ReferenceUnitCostMinor = null,
    int ReorderPoint = 0,
    int OpeningQuantity = 0,
    decimal? OpeningUnitCostMinor = null,
    IReadOnlyList<string>? OpeningSerialNumbers = null,
    string? OpeningNotesAr = null,
    string SourceChannel = "WEB");

/// <summary>
/// Carries expected product and variant versions, and has no Sku, tracking mode, price or opening
/// stock fields.
/// </summary>
public sealed record UpdateInventoryCatalogItemApiRequest(
    Guid? OperationId,
    long ExpectedProductVersion,
    long ExpectedVariantVersion,
    string NameAr,
    string? VariantTitleAr,
    string? CategoryNameAr,
    string? BrandNameAr,
    string? DescriptionAr,
    string? Barcode,
    int ReorderPoint,
    string SourceChannel = "WEB");
