/*
 * Request to set a variant's sale price with an optional price floor; the floor kind defaults to
 * NONE.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record UpdateInventoryPricingApiRequest(
    Guid? OperationId,
    long ExpectedVariantVersion,
    long SalePriceMinor,
    string PriceFloorKindCode = "NONE",
    long? PriceFloorFixedMinor = null,
    decimal? PriceFloorMinMarginPercent = null,
    decimal? ReferenceUnitCostMinor = null,
    string SourceChannel = "WEB");
