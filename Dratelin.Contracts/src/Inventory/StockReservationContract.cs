/*
 * Describes one stock reservation as an immutable positional record; SerializedUnitId, repair
 * order, station, hold reference, reason and expiry may be null, yet SerialOrImei is declared
 * non-nullable.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record StockReservationContract(
    Guid ReservationId,
    Guid BranchId,
    Guid LocationId,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    Guid? SerializedUnitId,
    string SerialOrImei,
    string KindCode,
    string KindLabelAr,
    string StatusCode,
    string StatusLabelAr,
    int Quantity,
    Guid? RepairOrderId,
    Guid? StationId,
    string? PosHoldReference,
    string? ReasonAr,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset CreatedAtUtc,
    long RowVersion);
