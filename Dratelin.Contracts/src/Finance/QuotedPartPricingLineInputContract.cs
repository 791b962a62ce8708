namespace Dratelin.Contracts.Finance;

/// <summary>سطر تسعير قطعة في طلب عرض سعر العميل.</summary>
public sealed record QuotedPartPricingLineInputContract(
    Guid? PartItemId,
    string PartDescriptionAr,
    int Quantity,
    long CustomerUnitSalePriceMinor,
    long? InternalUnitCostMinor = null);
