/*
 * Carries the input for creating a device model under a category and brand.
 */
namespace Dratelin.Contracts.CustomersAndDevices;
public sealed record CreateDeviceModelRequest(
    Guid OperationId,
    Guid CategoryId,
    Guid BrandId,
    string ModelCode,
    string DisplayName);
