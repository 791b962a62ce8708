using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Stations;

/// <summary>
/// Payload for revoking a station.
/// </summary>
public sealed record RevokeStationRequest(string Reason);

/// <summary>
/// Payload for advancing a station's epoch.
/// </summary>
public sealed record AdvanceStationEpochRequest(string Reason);

#region Configuration Snapshot Payloads

/// <summary>
/// Represents the configuration and taxation constraints of the branch.
/// </summary>
public sealed record BranchProfileDto(
    Guid BranchId,
    Guid TenantId,
    string BranchCode,
    string DisplayName,
    string RawPhone,
    string AddressLine,
    string TaxRegistrationNumber,
    string CurrencyCode,
    int MinorUnitScale, // E.g., 2 for BDT (Poisha)
    string TimeZoneId
);

/// <summary>
/// Represents an authorized employee mapping to this specific terminal,
/// including flattened permissions.
/// </summary>
public sealed record SnapshotWorkerDto(
    Guid UserId,
    string DisplayName,
    string Username,
    string RoleCode,
    IReadOnlyList<string> Permissions,
    string? StationPinHash = null, // Optional station PIN hash
    string? WorkerCode = null      // Optional worker identification code
);

/// <summary>
/// Represents the instance-level catalog references for device models.
/// </summary>
public sealed record SnapshotDeviceModelDto(
    Guid ModelId,
    string BrandName,
    string ModelName,
    string CategoryName
);

#endregion
