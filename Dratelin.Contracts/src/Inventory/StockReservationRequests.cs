/*
 * Immutable request records for reserving a quantity of a variant under a kind code, and for
 * releasing a reservation with only an optional operation id and reason.
 */
namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Every field after Quantity is optional, and SourceChannel defaults to "WEB".
/// </summary>
public sealed record CreateStockReservationApiRequest(
    Guid? OperationId,
    Guid VariantId,
    string ReservationKindCode,
    int Quantity,
    Guid? RepairOrderId = null,
    Guid? StationId = null,
    string? SerialOrImei = null,
    string? PosHoldReference = null,
    string? ReasonAr = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string SourceChannel = "WEB");

public sealed record ReleaseStockReservationApiRequest(
    Guid? OperationId,
    string? ReasonAr = null,
    string SourceChannel = "WEB");
