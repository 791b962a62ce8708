namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Bundle for the stock item detail screen: the variant's aggregate position,
/// its serialized units (if any), its active reservations, and its recent movements.
/// </summary>
public sealed record InventoryItemDetailContract(
    InventoryItemSummaryContract Item,
    IReadOnlyList<SerializedUnitSummaryContract> SerializedUnits,
    IReadOnlyList<StockReservationContract> ActiveReservations,
    IReadOnlyList<StockMovementContract> RecentMovements);
