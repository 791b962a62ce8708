/*
 * Immutable record holding one POS catalog lookup result, with optional ids, serial fields and
 * cost next to required prices and stock counts.
 */
namespace Dratelin.Contracts.Pos;

/// <summary>
/// Raw and normalized serial values are carried separately, and UnitCostMinor may be null while
/// both price fields are plain longs.
/// </summary>
public sealed record PosCatalogLookupItemContract(
    string MatchKind,
    string LineKindCode,
    Guid? VariantId,
    Guid? ServiceTypeId,
    Guid? SerializedUnitId,
    string? RawSerialOrImei,
    string? NormalizedSerialOrImei,
    string Sku,
    string Barcode,
    string DisplayNameAr,
    string? CategoryNameAr,
    string TrackingModeCode,
    int AvailableQuantity,
    int ReservedQuantity,
    long SalePriceMinor,
    long EffectivePriceFloorMinor,
    string PriceFloorSourceCode,
    bool HasMarginRuleWithMissingCost,
    long? UnitCostMinor,
    long VariantRowVersion);
