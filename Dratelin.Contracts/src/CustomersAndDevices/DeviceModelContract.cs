/*
 * Read-side view of a device model that carries category and brand ids alongside their display
 * names, plus archive state.
 */
namespace Dratelin.Contracts.CustomersAndDevices;
public sealed record DeviceModelContract(
    Guid ModelId,
    Guid CategoryId,
    string CategoryDisplayNameAr,
    Guid BrandId,
    string BrandDisplayName,
    string ModelCode,
    string DisplayName,
    int VersionNumber,
    bool IsArchived,
    long Version);
