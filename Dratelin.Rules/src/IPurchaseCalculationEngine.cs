/*
 * Declares immutable record types that carry a purchase calculation's per-line inputs, its
 * per-line results and its overall outcome, with money amounts held as long integers.
 */
using System.Collections.Generic;

namespace Dratelin.Rules
{
    public sealed record PurchaseLineCalculationInput(
        int LineNumber,
        int Quantity,
        long UnitCostMinor,
        long LineDiscountMinor = 0);

    /// <summary>
    /// Every amount here is a long except the effective unit cost, which is a decimal and so can
    /// hold a fractional per-unit value.
    /// </summary>
    public sealed record PurchaseLineCalculationResult(
        int LineNumber,
        int Quantity,
        long UnitCostMinor,
        long LineDiscountMinor,
        long LineGrossMinor,
        long LineNetMinor,
        long ProratedHeaderDiscountMinor,
        long ProratedShippingAndFeesMinor,
        long EffectiveLineLandedCostMinor,
        decimal EffectiveUnitCostMinorDecimal);

    /// <summary>
    /// The error code and message are nullable and can be left unset, and the tax percent is a
    /// decimal, unlike every long total.
    /// </summary>
    public sealed record PurchaseCalculationOutcome(
        bool IsSuccessful,
        string? ErrorCode,
        string? ErrorMessageArabic,
        long SubtotalMinor,
        long LineDiscountsTotalMinor,
        long NetLineItemsTotalMinor,
        long HeaderDiscountEnteredMinor,
        long ShippingAndFeesMinor,
        decimal OptionalTaxPercent,
        long TaxTotalMinor,
        long GrandTotalMinor,
        IReadOnlyList<PurchaseLineCalculationResult> Lines);
}
