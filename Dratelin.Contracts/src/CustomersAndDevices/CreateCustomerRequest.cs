using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Create-customer payload for POST /api/customers.
/// </summary>
public sealed record CreateCustomerRequest(
    string DisplayName,
    string PrimaryPhone,
    string? AlternatePhone,
    string? CityAr,
    string? DistrictAr,
    string? AddressAr,
    string? NationalIdNumber,
    Guid HomeBranchId);
