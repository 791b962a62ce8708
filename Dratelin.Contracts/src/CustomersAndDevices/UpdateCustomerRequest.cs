namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Update-customer payload for <c>PATCH /api/customers/{id}</c>. <see cref="ExpectedVersion"/> drives
/// optimistic concurrency; stale writes return <c>customer_version_conflict</c>.
/// </summary>
public sealed record UpdateCustomerRequest(
    long ExpectedVersion,
    string? DisplayName,
    string? PrimaryPhone,
    string? AlternatePhone,
    string? CityAr,
    string? DistrictAr,
    string? AddressAr,
    string? NationalIdNumber);
