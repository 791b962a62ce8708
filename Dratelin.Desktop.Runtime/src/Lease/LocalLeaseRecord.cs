/*
 * Holds a lease's identifiers, signature data, cutoff times, cash limits and allowed actions as
 * one immutable positional record.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Desktop.Runtime.Lease;

/// <summary>
/// Generated equality compares AllowedActions by list reference, not by contents. WorkerId is null
/// and AllocatedStockQuantity is zero unless the caller passes them.
/// </summary>
public sealed record LocalLeaseRecord(
    Guid LeaseId,
    Guid StationId,
    Guid TenantId,
    Guid BranchId,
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
    IReadOnlyList<string> AllowedActions,
    string Signature,
    string CanonicalPayload,
    string Status,
    Guid? WorkerId = null,
    decimal AllocatedStockQuantity = 0m);
