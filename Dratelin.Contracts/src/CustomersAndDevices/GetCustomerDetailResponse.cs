using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Detail-grade customer envelope for <c>GET /api/customers/{id}</c>. Extends the customer summary with audit fields and
/// identity refinements used by the Privacy Shield drill-down + edit flows.
/// </summary>
public sealed record GetCustomerDetailResponse(
    Guid Id,
    Guid BranchId,
    string CustomerCode,
    string DisplayName,
    string? DisplayPhone,
    string? CityAr,
    string? DistrictAr,
    string? StreetAddressAr,
    string? NationalIdNumber,
    long Version,
    bool IsActive,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastModifiedAtUtc);
