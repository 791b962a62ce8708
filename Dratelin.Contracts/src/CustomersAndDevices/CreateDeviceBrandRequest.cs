/*
 * Positional record carrying OperationId, BrandCode and DisplayName, with no ExpectedVersion
 * field.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record CreateDeviceBrandRequest(
    Guid OperationId,
    string BrandCode,
    string DisplayName);
