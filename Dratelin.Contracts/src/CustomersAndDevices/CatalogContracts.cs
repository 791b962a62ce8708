/*
 * Immutable records carry the global catalog policy and device categories, each with a long
 * Version, while request records pair an OperationId with the fields they set.
 */
using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Global catalog policy.
/// </summary>
public sealed record CatalogPolicyContract(
    bool AllowDevicePasscodeStorage,
    int CatalogRevisionNumber,
    long Version,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Only the passcode storage flag can be changed, sent alongside ExpectedVersion; the revision
/// number and timestamp are not part of the request.
/// </summary>
public sealed record UpdateCatalogPolicyRequest(
    Guid OperationId,
    long ExpectedVersion,
    bool AllowDevicePasscodeStorage);

/// <summary>
/// Holds both an int VersionNumber and a long Version, plus seeded and archived flags that the
/// creation request does not take.
/// </summary>
public sealed record DeviceCategoryContract(
    Guid CategoryId,
    string CategoryCode,
    string DisplayNameAr,
    string IconKey,
    bool AllowsUnregisteredModel,
    bool SupportsImei,
    int SortOrder,
    int VersionNumber,
    bool IsSystemSeeded,
    bool IsArchived,
    long Version);

/// <summary>
/// Creates a new custom device category.
/// </summary>
public sealed record CreateDeviceCategoryRequest(
    Guid OperationId,
    string CategoryCode,
    string DisplayNameAr,
    string IconKey,
    bool AllowsUnregisteredModel,
    bool SupportsImei,
    int SortOrder = 100);
