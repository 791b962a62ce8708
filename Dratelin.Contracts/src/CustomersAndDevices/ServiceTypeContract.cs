/*
 * Read-side view of a service type; DefaultEstimatedMinutes is nullable, so a missing estimate
 * must be handled.
 */
namespace Dratelin.Contracts.CustomersAndDevices;
public sealed record ServiceTypeContract(
    Guid ServiceTypeId,
    string ServiceCode,
    string DisplayNameAr,
    string FulfillmentMode,
    int? DefaultEstimatedMinutes,
    int VersionNumber,
    bool IsSystemSeeded,
    bool IsArchived,
    long Version);
