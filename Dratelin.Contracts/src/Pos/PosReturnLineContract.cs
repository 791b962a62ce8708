/*
 * Carries one return line as an immutable positional record that compares by value and ties it to
 * its original sale line with optional item and stock links.
 */
namespace Dratelin.Contracts.Pos;

public sealed record PosReturnLineContract(
    Guid Id,
    Guid OriginalSaleLineId,
    string LineKindCode,
    Guid? VariantId,
    Guid? ServiceTypeId,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    string ItemNameAr,
    int ReturnedQuantity,
    string UnitConditionCode,
    string UnitConditionLabelAr,
    long LineReturnAmountMinor,
    Guid? StockMovementId);
