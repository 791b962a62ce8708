/*
 * Carries one point-of-sale sale line as an immutable data shape holding ids, quantities,
 * discount, tax, return and price-floor values, with most money amounts stored as long integers.
 */
using System;
using System.Runtime.CompilerServices;
namespace Dratelin.Contracts.Pos;
/// <summary>
/// As a positional record, each parameter becomes an init-only property. Two instances are equal
/// only when every member matches, so a changed line is made as a copy with a with-expression.
/// </summary>
public sealed record PosSaleLineContract(
    Guid Id,
    int LineNumber,
    string LineKindCode,
    string LineKindLabelAr,
    Guid? VariantId,
    Guid? ServiceTypeId,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    string Sku,
    string ItemNameAr,
    int Quantity,
    int ReturnedQuantity,
    int RemainingReturnableQuantity,
    long UnitListPriceMinor,
    string LineDiscountKindCode,
    decimal LineDiscountInputValue,
    long LineDiscountMinor,
    long ProratedCartDiscountMinor,
    long NetLineSubtotalMinor,
    long LineTaxShareMinor,
    long NetLineTaxInclusiveMinor,
    long CumulativeReturnedMinor,
    long RemainingReturnableAmountMinor,
    long EffectiveNetUnitPriceMinor,
    long EffectivePriceFloorMinor,
    string PriceFloorSourceCode,
    long VariantVersionSnapshot,
    bool IsBelowPriceFloor,
    bool HasMarginRuleWithMissingCost,
    decimal? UnitCostMinorDecimal,
    long? TotalCostMinorSnapshot,
    Guid? StockMovementId,
    Guid? PerformerEmployeeId
);
