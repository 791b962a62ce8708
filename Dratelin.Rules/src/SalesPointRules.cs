/*
 * Three immutable result and input records carry values between pricing and payment steps: a cart
 * breakdown with its per-line list, one requested tender, and an evaluation of split tenders. None
 * of them computes anything: each constructor copies its arguments into same-named properties, and
 * each Deconstruct hands them back in the same order. Init-only setters let callers derive changed
 * copies with `with` expressions. Record equality compares every property, so list-typed members
 * count as equal only when both records hold the same list instance.
 */
using System.Collections.Generic;

namespace Dratelin.Rules
{
    /// <summary>
    /// There is no parameterless constructor, so every instance must come through the 17-argument
    /// constructor. An object initializer can only follow that call.
    /// </summary>
    public sealed record PosCalculatedCartBreakdown
    {
        public CurrencyProfile Currency { get; init; }
        public long LinesGrossMinor { get; init; }
        public long LinesDiscountTotalMinor { get; init; }
        public QuoteDiscountKind CartDiscountKind { get; init; }
        /// <summary>
        /// The discount input and the tax percent are decimal while every other amount is long.
        /// Record equality on decimals is by value, so 5.0m and 5.00m compare equal.
        /// </summary>
        public decimal CartDiscountInputValue { get; init; }
        public long CartDiscountMinor { get; init; }
        public long NetTaxableMinor { get; init; }
        public decimal OptionalTaxPercent { get; init; }
        public long OptionalTaxAmountMinor { get; init; }
        public long GrandTotalMinor { get; init; }

        /// <summary>
        /// These flags and the shortfall are stored as passed. Nothing here ties them to the line
        /// list, so keeping them consistent is up to whoever builds the record.
        /// </summary>
        public bool AnyDiscountApplied { get; init; }
        public bool AnyBelowPriceFloor { get; init; }
        public bool AnyMissingCostOnMarginFloor { get; init; }
        public bool RequiresPriceOverride { get; init; }
        public long TotalFloorShortfallMinor { get; init; }
        
        /// <summary>
        /// A string member takes part in record equality by ordinal content. Two breakdowns with
        /// different fingerprints are unequal even if all totals match.
        /// </summary>
        public string CartPricingFingerprint { get; init; }

        /// <summary>
        /// Equality on this list uses the default comparer, which is reference identity for list
        /// types. Rebuilding an identical list makes the two records unequal.
        /// </summary>
        public IReadOnlyList<PosCalculatedLineBreakdown> Lines { get; init; }

        /// <summary>
        /// Parameters share the property names exactly, so positional deconstruction and named
        /// arguments line up with the properties.
        /// </summary>
        public PosCalculatedCartBreakdown(
            CurrencyProfile Currency,
            long LinesGrossMinor,
            long LinesDiscountTotalMinor,
            QuoteDiscountKind CartDiscountKind,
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
            long TotalFloorShortfallMinor,
            string CartPricingFingerprint,
            IReadOnlyList<PosCalculatedLineBreakdown> Lines)
        {
            // The `this.` qualifier is required because each parameter shadows its property.
            // Without it the parameter would be assigned to itself and the property would keep its
            // default, such as 0 or null.
            this.Currency = Currency;
            this.LinesGrossMinor = LinesGrossMinor;
            this.LinesDiscountTotalMinor = LinesDiscountTotalMinor;
            this.CartDiscountKind = CartDiscountKind;
            this.CartDiscountInputValue = CartDiscountInputValue;
            this.CartDiscountMinor = CartDiscountMinor;
            this.NetTaxableMinor = NetTaxableMinor;
            this.OptionalTaxPercent = OptionalTaxPercent;
            this.OptionalTaxAmountMinor = OptionalTaxAmountMinor;
            this.GrandTotalMinor = GrandTotalMinor;
            this.AnyDiscountApplied = AnyDiscountApplied;
            this.AnyBelowPriceFloor = AnyBelowPriceFloor;
            this.AnyMissingCostOnMarginFloor = AnyMissingCostOnMarginFloor;
            this.RequiresPriceOverride = RequiresPriceOverride;
            this.TotalFloorShortfallMinor = TotalFloorShortfallMinor;
            this.CartPricingFingerprint = CartPricingFingerprint;
            this.Lines = Lines;
        }

        /// <summary>
        /// The out parameters follow the constructor order, so `var (currency, gross, ...) =
        /// breakdown` yields 17 values in that sequence. Reordering either list silently swaps
        /// same-typed long or bool values.
        /// </summary>
        public void Deconstruct(
            out CurrencyProfile Currency,
            out long LinesGrossMinor,
            out long LinesDiscountTotalMinor,
            out QuoteDiscountKind CartDiscountKind,
            out decimal CartDiscountInputValue,
            out long CartDiscountMinor,
            out long NetTaxableMinor,
            out decimal OptionalTaxPercent,
            out long OptionalTaxAmountMinor,
            out long GrandTotalMinor,
            out bool AnyDiscountApplied,
            out bool AnyBelowPriceFloor,
            out bool AnyMissingCostOnMarginFloor,
            out bool RequiresPriceOverride,
            out long TotalFloorShortfallMinor,
            out string CartPricingFingerprint,
            out IReadOnlyList<PosCalculatedLineBreakdown> Lines)
        {
            // Here the out parameter shadows the property, so `this.` selects the source value.
            Currency = this.Currency;
            LinesGrossMinor = this.LinesGrossMinor;
            LinesDiscountTotalMinor = this.LinesDiscountTotalMinor;
            CartDiscountKind = this.CartDiscountKind;
            CartDiscountInputValue = this.CartDiscountInputValue;
            CartDiscountMinor = this.CartDiscountMinor;
            NetTaxableMinor = this.NetTaxableMinor;
            OptionalTaxPercent = this.OptionalTaxPercent;
            OptionalTaxAmountMinor = this.OptionalTaxAmountMinor;
            GrandTotalMinor = this.GrandTotalMinor;
            AnyDiscountApplied = this.AnyDiscountApplied;
            AnyBelowPriceFloor = this.AnyBelowPriceFloor;
            AnyMissingCostOnMarginFloor = this.AnyMissingCostOnMarginFloor;
            RequiresPriceOverride = this.RequiresPriceOverride;
            TotalFloorShortfallMinor = this.TotalFloorShortfallMinor;
            CartPricingFingerprint = this.CartPricingFingerprint;
            Lines = this.Lines;
        }
    }

    /// <summary>
    /// A tender holds a method, an amount and a reference string, all kept exactly as given,
    /// including a null reference.
    /// </summary>
    public sealed record PosSplitTenderInput
    {
        public CollectionPaymentMethod PaymentMethod { get; init; }
        public long AmountMinor { get; init; }
        public string ExternalReference { get; init; }

        public PosSplitTenderInput(CollectionPaymentMethod PaymentMethod, long AmountMinor, string ExternalReference)
        {
            this.PaymentMethod = PaymentMethod;
            this.AmountMinor = AmountMinor;
            this.ExternalReference = ExternalReference;
        }

        /// <summary>
        /// The out parameters match the constructor order, so `var (method, amount, reference) =
        /// tender` works.
        /// </summary>
        public void Deconstruct(out CollectionPaymentMethod PaymentMethod, out long AmountMinor, out string ExternalReference)
        {
            PaymentMethod = this.PaymentMethod;
            AmountMinor = this.AmountMinor;
            ExternalReference = this.ExternalReference;
        }
    }

    /// <summary>
    /// The totals are independent long properties. Nothing in this record checks that the paid
    /// amounts, change or receivable add up to GrandTotalMinor.
    /// </summary>
    public sealed record PosSplitTenderEvaluation
    {
        public long PaidCashMinor { get; init; }
        public long CashTenderedMinor { get; init; }
        public long CashChangeMinor { get; init; }
        
        public long PaidExternalCardMinor { get; init; }
        public long PaidExternalTransferMinor { get; init; }
        
        public long CustomerReceivableMinor { get; init; }
        public long TotalCollectedNowMinor { get; init; }
        
        public long GrandTotalMinor { get; init; }
        /// <summary>
        /// The element names exist only for callers reading the property. The constructor and
        /// Deconstruct use the unnamed tuple type, which converts freely because tuple names are
        /// not part of the runtime type.
        /// </summary>
        public IReadOnlyList<(CollectionPaymentMethod PaymentMethod, long AmountMinor, bool IsExternal, string ExternalReference)> NormalizedTenders { get; init; }

        /// <summary>
        /// The nine parameters appear in the same order as the properties above them.
        /// </summary>
        public PosSplitTenderEvaluation(
            long PaidCashMinor,
            long CashTenderedMinor,
            long CashChangeMinor,
            long PaidExternalCardMinor,
            long PaidExternalTransferMinor,
            long CustomerReceivableMinor,
            long TotalCollectedNowMinor,
            long GrandTotalMinor,
            IReadOnlyList<(CollectionPaymentMethod, long, bool, string)> NormalizedTenders)
        {
            this.PaidCashMinor = PaidCashMinor;
            this.CashTenderedMinor = CashTenderedMinor;
            this.CashChangeMinor = CashChangeMinor;
            this.PaidExternalCardMinor = PaidExternalCardMinor;
            this.PaidExternalTransferMinor = PaidExternalTransferMinor;
            this.CustomerReceivableMinor = CustomerReceivableMinor;
            this.TotalCollectedNowMinor = TotalCollectedNowMinor;
            this.GrandTotalMinor = GrandTotalMinor;
            // The tender list is stored by reference, so later changes made through the caller's
            // own mutable list show up here.
            this.NormalizedTenders = NormalizedTenders;
        }

        /// <summary>
        /// Deconstructing yields unnamed tuples, so callers get Item1 through Item4 unless they go
        /// through NormalizedTenders.
        /// </summary>
        public void Deconstruct(
            out long PaidCashMinor,
            out long CashTenderedMinor,
            out long CashChangeMinor,
            out long PaidExternalCardMinor,
            out long PaidExternalTransferMinor,
            out long CustomerReceivableMinor,
            out long TotalCollectedNowMinor,
            out long GrandTotalMinor,
            out IReadOnlyList<(CollectionPaymentMethod, long, bool, string)> NormalizedTenders)
        {
            PaidCashMinor = this.PaidCashMinor;
            CashTenderedMinor = this.CashTenderedMinor;
            CashChangeMinor = this.CashChangeMinor;
            PaidExternalCardMinor = this.PaidExternalCardMinor;
            PaidExternalTransferMinor = this.PaidExternalTransferMinor;
            CustomerReceivableMinor = this.CustomerReceivableMinor;
            TotalCollectedNowMinor = this.TotalCollectedNowMinor;
            GrandTotalMinor = this.GrandTotalMinor;
            // This assigns the same list reference rather than a copy.
            NormalizedTenders = this.NormalizedTenders;
        }
    }
}
