using System.Collections.Generic;

namespace Dratelin.Contracts.Reporting;

/// <summary>
/// Aggregate result of a unified search across repairs, customers, devices,
/// inventory and vouchers.
/// </summary>
public sealed record UnifiedSearchResultDto(
    int TotalMatches,
    IReadOnlyList<SearchRepairMatchDto> Repairs,
    IReadOnlyList<SearchCustomerMatchDto> Customers,
    IReadOnlyList<SearchDeviceMatchDto> Devices,
    IReadOnlyList<SearchInventoryMatchDto> Inventory,
    IReadOnlyList<SearchVoucherMatchDto> Vouchers);
