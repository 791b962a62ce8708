namespace Dratelin.Rules;

/// <summary>مخرجات محرك الحساب — حقول قرار محسوبة فقط لسجل التاريخ (Entity خارج هذا المشروع).</summary>
public sealed record CalculatedQuoteBreakdown(
    CurrencyProfile Currency,
    long LaborAmountMinor,
    long PartsSaleAmountMinor,
    long PartsCostSnapshotMinor,
    long DiagnosticFeeAmountMinor,
    QuoteDiscountKind DiscountKind,
    decimal DiscountInputValue,
    long GrossServiceSubtotalMinor,
    long DiscountAmountMinor,
    long NetTaxableServiceMinor,
    decimal OptionalTaxPercent,
    long TaxAmountMinor,
    long NetTotalAmountMinor,
    long OrderApprovedQuoteSyncMinor);
