/*
 * Unlike the create request, it carries ExpectedVersion and DisplayName but no BrandCode.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record UpdateDeviceBrandRequest(
    Guid OperationId,
    long ExpectedVersion,
    string DisplayName);
