namespace Dratelin.Contracts.Purchasing;

/// <summary>
/// سطر مرتجع للمورّد — الكمية الصادرة من السطر الأصلي.
/// عند <paramref name="FromQuarantine"/> = true الحركة تخرج من الحجر بدلاً من المخزون القابل للبيع.
/// </summary>
public sealed record SupplierReturnLineInputRequest(
    Guid PurchaseLineId,
    int Quantity,
    bool FromQuarantine = false,
    Guid? QuarantineItemId = null,
    IReadOnlyList<string>? SerialNumbers = null);
