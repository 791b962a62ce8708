/*
 * Declares immutable records for station leases: one describes an issued lease with its time
 * cutoffs, cash and stock limits and a signature, and two describe requests to issue or to
 * validate such a lease.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Stations;

public sealed record StationLeaseContract(
    Guid LeaseId,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
    Guid? WorkerId,
    string StationEpoch,
    string LeaseKind,
    string KeyId,
    long PolicyVersion,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset SubscriptionEndsAtUtc,
    DateTimeOffset OfflineLeaseExpiresAtUtc,
    DateTimeOffset WritingCutoffUtc,
    DateTimeOffset ReadCutoffUtc,
    long MaxCashPerOrderMinor,
    long MaxCashWindowMinor,
    long ConsumedCashWindowMinor,
    decimal AllocatedStockQuantity,
    IReadOnlyList<string> AllowedActions,
    string Signature,
    string CanonicalPayload,
    string OperationalStatus,
    string LockReasonAr);

/// <summary>
/// When a caller omits them, the lease kind defaults to "Writing" and the offline duration to 24.
/// </summary>
public sealed record IssueStationLeaseRequestContract(
    Guid BranchId,
    Guid StationId,
    Guid? WorkerId,
    string RequestedLeaseKind = "Writing",
    int OfflineDurationHours = 24);

/// <summary>
/// Pairs the lease and policy version with the client's own clock reading.
/// </summary>
public sealed record ValidateStationLeaseRequestContract(
    Guid BranchId,
    Guid StationId,
    Guid LeaseId,
    long PolicyVersion,
    DateTimeOffset ClientCurrentUtc);
