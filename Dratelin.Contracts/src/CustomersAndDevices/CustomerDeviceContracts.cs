using System;

namespace Dratelin.Contracts.CustomersAndDevices;

/// <summary>
/// Read-only view of a device identifier history record: what changed, the previous and new
/// values and customers, the reason, the actor and when it happened.
/// </summary>
public sealed record DeviceIdentifierHistoryContract(
    Guid HistoryId,
    string ChangeKind,
    string? PreviousValue,
    string? NewValue,
    Guid? PreviousCustomerId,
    Guid? NewCustomerId,
    string? ReasonAr,
    string? ActorRef,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Read-only device-level visit/order summary.
/// </summary>
public sealed record DeviceVisitOrderSummaryContract(
    Guid OrderId,
    string OrderNumber,
    Guid BranchId,
    string WorkflowStatusCode,
    string ProblemDescription,
    long QuotedPriceMinor,
    DateTimeOffset CreatedAtUtc);
