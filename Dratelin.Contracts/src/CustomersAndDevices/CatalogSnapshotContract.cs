/*
 * Immutable record that groups one catalog policy with read-only lists of device categories,
 * brands, models, service types and custom attribute definitions.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record CatalogSnapshotContract(
    CatalogPolicyContract Policy,
    IReadOnlyList<DeviceCategoryContract> Categories,
    IReadOnlyList<DeviceBrandContract> Brands,
    IReadOnlyList<DeviceModelContract> Models,
    IReadOnlyList<ServiceTypeContract> ServiceTypes,
    IReadOnlyList<CustomAttributeDefinitionContract> Attributes);
