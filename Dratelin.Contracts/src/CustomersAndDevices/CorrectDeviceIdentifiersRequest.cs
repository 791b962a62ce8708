namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Corrects a device's identifying values. Fields that are not being
/// corrected are simply not supplied.
/// </summary>
public sealed record CorrectDeviceIdentifiersRequest(
    Guid OperationId,
    long ExpectedVersion,
    string? SerialNumber,
    string? Imei,
    string? Barcode,
    Guid? CustomerId,
    string ReasonAr);
