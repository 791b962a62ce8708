/*
 * Records that carry inventory data: a low-stock alert row, one overview of a tenant branch with
 * its permissions and lists, and three list responses pairing items with a count.
 */
namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Each quantity is stored as given; nothing here ties on-hand, reserved, available, reorder point
/// and deficit together.
/// </summary>
public sealed record LowStockAlertContract(Guid VariantId, string Sku, string ItemNameAr, int OnHandQuantity, int ReservedQuantity, int AvailableQuantity, int ReorderPoint, int DeficitQuantity);
public sealed record InventoryOverviewContract(Guid TenantId, Guid BranchId, string CurrencyCode, int MinorUnitScale, InventoryActorPermissionsContract Permissions, IReadOnlyList<StockLocationSummaryContract> Locations, IReadOnlyList<InventoryItemSummaryContract> Items, IReadOnlyList<LowStockAlertContract> LowStockAlerts, IReadOnlyList<StockReservationContract> ActiveReservations, IReadOnlyList<QuarantineItemContract> PendingQuarantineItems, IReadOnlyList<CountSessionContract> CountSessions);
/// <summary>
/// TotalCount is set separately from Items, so it can differ from Items.Count.
/// </summary>
public sealed record InventoryItemListResponseContract(IReadOnlyList<InventoryItemSummaryContract> Items, int TotalCount);
public sealed record StockMovementListResponseContract(IReadOnlyList<StockMovementContract> Items, int TotalCount);
public sealed record StockReservationListResponseContract(IReadOnlyList<StockReservationContract> Items, int TotalCount);
