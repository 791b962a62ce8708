/*
 * Immutable records that make up one station snapshot: the top-level record holds identifiers,
 * version, generation time and checksum, and nests lists of workers, devices, parts and templates
 * plus one limits record.
 */
namespace Dratelin.Contracts.Stations;

/// <summary>
/// Only the last two parameters have defaults, so omitting them yields floor price 0 and tracking
/// mode "Quantity".
/// </summary>
public sealed record SnapshotPartDto(
    Guid PartId,
    string PartCode,
    string DisplayName,
    long SellingPriceMinor,
    string? Barcode,
    int QuantityOnHand,
    long FloorPriceMinor = 0,
    string TrackingMode = "Quantity");

public sealed record SnapshotTemplateDto(
    string TemplateType,
    string? TitleAr,
    string? ContentAr);

public sealed record SnapshotOperationalLimitsDto(
    string StationEpoch,
    int MaxOfflineHours,
    int MaxOfflineOperations,
    long MaxOfflineVoucherMinor,
    DateTimeOffset GeneratedAtUtc);

/// <summary>
/// Record equality compares the list members by reference, so snapshots built from separate lists
/// with identical contents are not equal.
/// </summary>
public sealed record StationSnapshotDto(
    Guid SnapshotId,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    string StationEpoch,
    long SnapshotVersion,
    DateTimeOffset GeneratedAtUtc,
    string ChecksumSha256,
    BranchProfileDto BranchProfile,
    IReadOnlyList<SnapshotWorkerDto> AuthorizedWorkers,
    IReadOnlyList<SnapshotDeviceModelDto> CatalogDevices,
    IReadOnlyList<SnapshotPartDto> CatalogParts,
    IReadOnlyList<SnapshotTemplateDto> DocumentTemplates,
    SnapshotOperationalLimitsDto OperationalLimits);
