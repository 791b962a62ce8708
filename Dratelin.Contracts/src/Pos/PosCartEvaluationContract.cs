/*
 * Holds the result of evaluating a point-of-sale cart as an immutable record: totals, the cart
 * discount, optional tax, price-floor and approval flags, and the evaluated lines.
 */
using System.Collections.Generic;

namespace Dratelin.Contracts.Pos;

/// <summary>
/// Money fields are long integers in minor units, carried together with CurrencyCode and
/// MinorUnitScale.
/// </summary>
public sealed record PosCartEvaluationContract(
    string CurrencyCode,
    int MinorUnitScale,
    long LinesGrossMinor,
    long LinesDiscountTotalMinor,
    string CartDiscountKindCode,
    decimal CartDiscountInputValue,
    long CartDiscountMinor,
    long NetTaxableMinor,
    decimal OptionalTaxPercent,
    long OptionalTaxAmountMinor,
    long GrandTotalMinor,
    bool AnyDiscountApplied,
    bool AnyBelowPriceFloor,
    bool AnyMissingCostOnMarginFloor,
    bool RequiresPriceOverride,
    bool SeparateApproverRequired,
    long TotalFloorShortfallMinor,
    string CartPricingFingerprint,
    IReadOnlyList<PosEvaluatedLineContract> Lines);
