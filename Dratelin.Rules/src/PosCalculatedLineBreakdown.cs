/*
 * Immutable positional record holding one line's figures as a single value: index, kinds,
 * identifiers, quantity, long amounts, discount inputs, floor flags and a row version, with no
 * logic of its own.
 */
using System;

namespace Dratelin.Rules;

/// <summary>
/// Two instances are equal when every positional value matches, and a with expression makes changed
/// copies.
/// </summary>
public sealed record PosCalculatedLineBreakdown(
    int LineIndex,
    PosLineKind LineKind,
    Guid? VariantId,
    Guid? ServiceTypeId,
    string NormalizedSerial,
    int Quantity,
    long UnitListPriceMinor,
    long LineGrossMinor,
    QuoteDiscountKind LineDiscountKind,
    decimal LineDiscountInputValue,
    long LineDiscountMinor,
    long AfterLineDiscountMinor,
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
