/*
 * Bundles OperationId and ExpectedVersion with category fields: DisplayNameAr, IconKey, two
 * boolean flags and SortOrder.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record UpdateDeviceCategoryRequest(
    Guid OperationId,
    long ExpectedVersion,
    string DisplayNameAr,
    string IconKey,
    bool AllowsUnregisteredModel,
    bool SupportsImei,
    int SortOrder);
