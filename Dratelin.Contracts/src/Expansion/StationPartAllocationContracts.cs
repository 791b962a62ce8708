/*
 * Immutable records for requesting a quota of one part variant for a station, requesting
 * consumption from it, and reporting an allocation's quantities, expiry and active flag.
 */
namespace Dratelin.Contracts.Expansion;

/// <summary>
/// The records themselves do not bound the quantity or hours.
/// </summary>
public sealed record AllocateStationPartQuotaRequest(
    Guid StationId,
    Guid VariantId,
    int Quantity,
    int DurationHours);

public sealed record ConsumeStationPartQuotaRequest(
    Guid StationId,
    Guid VariantId,
    int Quantity);

public sealed record StationPartAllocationResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid StationId,
    Guid VariantId,
    int AllocatedQuantity,
    int ConsumedQuantity,
    int RemainingQuantity,
    Guid AllocatedByUserId,
    DateTimeOffset AllocatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool IsActive);
