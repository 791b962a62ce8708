namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Request to seed the catalog presets, identified by an operation id.
/// </summary>
public sealed record SeedCatalogPresetsRequest(Guid OperationId);

/// <summary>
/// Counts of presets added by this seeding run, plus the catalog revision number that results.
/// </summary>
public sealed record SeedCatalogPresetsResponseContract(
    int CategoriesAdded,
    int BrandsAdded,
    int ModelsAdded,
    int AttributesAdded,
    int NewCatalogRevisionNumber);
