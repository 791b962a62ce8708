using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Merge-customers payload carrying the source and target customers with their expected versions.
/// </summary>
public sealed record MergeCustomersRequest(
    Guid OperationId,
    Guid SourceCustomerId,
    long SourceExpectedVersion,
    Guid TargetCustomerId,
    long TargetExpectedVersion,
    string ReasonAr);

/// <summary>
/// Response envelope for a customer merge. Carries the surviving target customer as a
/// <see cref="CustomerSummaryContract"/> + summary counters.
/// </summary>
public sealed record MergeCustomersResponseContract(
    Guid MergeEventId,
    Guid SourceCustomerId,
    CustomerSummaryContract TargetCustomer,
    int ReassignedDeviceCount,
    int ReassignedOrderCount,
    DateTimeOffset OccurredAtUtc);
