namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Branch-operational metadata edit (color, condition notes, assigned
/// technician, attribute values). Identifier fields are not part of this
/// request — they go through <see cref="CorrectDeviceIdentifiersRequest"/>
/// instead.
/// </summary>
public sealed record UpdateDeviceMetadataRequest(
    Guid OperationId,
    long ExpectedVersion,
    string? Color,
    string? ConditionNotes,
    Guid? AssignedTechnicianUserId = null,
    IReadOnlyDictionary<string, string>? AttributeValues = null);
