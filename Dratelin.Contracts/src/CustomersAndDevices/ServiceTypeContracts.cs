/*
 * Two immutable request records carry service type data for creating and updating, each with an
 * operation identifier.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>Creates a service type.</summary>
public sealed record CreateServiceTypeRequest(
    Guid OperationId,
    string ServiceCode,
    string DisplayNameAr,
    string FulfillmentMode,
    int? DefaultEstimatedMinutes = null);

/// <summary>
/// Unlike the create request, it has no service code, allows null for the name and mode, and adds
/// an expected version number.
/// </summary>
public sealed record UpdateServiceTypeRequest(
    Guid OperationId,
    long ExpectedVersion,
    string? DisplayNameAr,
    string? FulfillmentMode,
    int? DefaultEstimatedMinutes = null);
