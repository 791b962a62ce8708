/*
 * Immutable record combining one customer's summary with their in-scope devices and recent orders.
 */
using Dratelin.Contracts.CustomersAndDevices;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Omitted totals become zero; omitted sale and warranty lists stay null, not empty.
/// </summary>
public sealed record CustomerDetailContract(
    CustomerSummaryContract Customer,
    IReadOnlyList<DeviceSummaryContract> DevicesInScope,
    IReadOnlyList<DeviceVisitOrderSummaryContract> RecentOrdersInScope,
    long OutstandingDebtMinor = 0,
    long TotalSpentMinor = 0,
    IReadOnlyList<CustomerPosSaleSummaryContract>? RecentPosSales = null,
    IReadOnlyList<Guid>? ActiveWarrantyOrderIds = null);
