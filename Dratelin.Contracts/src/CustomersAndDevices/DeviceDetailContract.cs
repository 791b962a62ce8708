/*
 * Immutable record pairing one device summary with its identifier history and scoped visit orders.
 */
using Dratelin.Contracts.CustomersAndDevices;

namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record DeviceDetailContract(
    DeviceSummaryContract Device,
    IReadOnlyList<DeviceIdentifierHistoryContract> IdentifierHistory,
    IReadOnlyList<DeviceVisitOrderSummaryContract> ScopedVisits);
