namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Branch-facing logical device creation command. At least one of
/// <paramref name="SerialNumber"/>, <paramref name="Imei"/>, or
/// <paramref name="Barcode"/> is expected to be supplied.
/// </summary>
public sealed record CreateDeviceRequest(
    Guid OperationId,
    Guid BranchId,
    Guid? CustomerId,
    Guid CategoryId,
    Guid? BrandId = null,
    Guid? ModelId = null,
    string? UnregisteredModelLabel = null,
    string? Color = null,
    string? SerialNumber = null,
    string? Imei = null,
    string? Barcode = null,
    IReadOnlyDictionary<string, string>? AttributeValues = null,
    string? ConditionNotes = null,
    Guid? AssignedTechnicianUserId = null,
    string PasscodeMode = "InspectWithCustomerNoPasscode",
    string? PlaintextPasscode = null,
    int? OfflineCatalogRevisionNumber = null);
