using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Compact customer summary used on list rows, autocomplete, and related picker surfaces. Snake_case semantics
/// match <c>CustomerSummaryContract</c> in <c>contracts/api/customers-and-devices.openapi.json</c>.
/// </summary>
public sealed record CustomerSummaryContract(
    Guid Id,
    Guid BranchId,
    string CustomerCode,
    string DisplayName,
    string? DisplayPhone,
    string? CityAr,
    bool IsActive,
    long Version);
