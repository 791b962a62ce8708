/*
 * Record of a brand's state holding both VersionNumber as int and Version as long.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record DeviceBrandContract(
    Guid BrandId,
    string BrandCode,
    string DisplayName,
    int VersionNumber,
    bool IsArchived,
    long Version);
