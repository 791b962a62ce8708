/*
 * Update input with ExpectedVersion; unlike the create request, it carries no ModelCode.
 */
namespace Dratelin.Contracts.CustomersAndDevices;
public sealed record UpdateDeviceModelRequest(
    Guid OperationId,
    long ExpectedVersion,
    Guid CategoryId,
    Guid BrandId,
    string DisplayName);
