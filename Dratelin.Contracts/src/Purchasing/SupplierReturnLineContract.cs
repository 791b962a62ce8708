/*
 * Describes one returned line, linking a purchase line, variant and stock movement; both amounts
 * may be null, and QuarantineItemId is optional alongside FromQuarantine.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record SupplierReturnLineContract(
    Guid Id,
    Guid PurchaseLineId,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    int ReturnedQuantity,
    long? UnitReturnAmountMinor,
    long? LineReturnTotalMinor,
    bool FromQuarantine,
    Guid? QuarantineItemId,
    Guid StockMovementId,
    IReadOnlyList<string> SerialNumbers);
