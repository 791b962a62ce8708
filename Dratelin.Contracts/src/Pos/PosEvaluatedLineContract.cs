/*
 * Describes one evaluated cart line as an immutable record. Money amounts are held as long
 * minor-unit values, and the price-floor results sit beside the pricing breakdown.
 */
using System;

namespace Dratelin.Contracts.Pos;

/// <summary>
/// The identifiers and the serial are nullable, so a line can leave out a variant, a service type
/// or a serialized unit.
/// </summary>
public sealed record PosEvaluatedLineContract(
    int LineIndex,
    string LineKindCode,
    string LineKindLabelAr,
    Guid? VariantId,
    Guid? ServiceTypeId,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    string Sku,
    string ItemNameAr,
    int Quantity,
    long UnitListPriceMinor,
    long LineGrossMinor,
    string LineDiscountKindCode,
    decimal LineDiscountInputValue,
    long LineDiscountMinor,
    long ProratedCartDiscountMinor,
    long NetLineSubtotalMinor,
    long LineTaxShareMinor,
    long NetLineTaxInclusiveMinor,
    long EffectiveNetUnitPriceMinor,
    long EffectivePriceFloorMinor,
    long TotalFloorForLineMinor,
    string PriceFloorSourceCode,
    bool IsBelowPriceFloor,
    bool HasMarginRuleWithMissingCost,
    long FloorShortfallMinor,
    long VariantRowVersion);
