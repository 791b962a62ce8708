/*
 * Defines an immutable positional record summarizing one serialized unit; two instances are equal
 * only when every field, including RowVersion and UpdatedAtUtc, matches.
 */
namespace Dratelin.Contracts.Inventory;

public sealed record SerializedUnitSummaryContract(
    Guid UnitId,
    Guid VariantId,
    Guid LocationId,
    string RawSerialOrImei,
    string NormalizedSerialOrImei,
    string StatusCode,
    string StatusLabelAr,
    long? ActualUnitCostMinor,
    Guid? ActiveReservationId,
    Guid? CurrentRepairOrderId,
    string? NotesAr,
    long RowVersion,
    DateTimeOffset UpdatedAtUtc);
