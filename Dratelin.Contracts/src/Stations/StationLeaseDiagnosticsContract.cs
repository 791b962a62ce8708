/*
 * Carries a read-only snapshot of a station lease's status, time trust, cutoffs, offline
 * allowance, cash limits and permitted actions.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Stations;

/// <summary>
/// Cash fields are long integers; the remaining window amount is sent alongside the consumed amount
/// rather than computed here.
/// </summary>
public sealed record StationLeaseDiagnosticsContract(
    Guid LeaseId,
    Guid StationId,
    Guid BranchId,
    string? StationEpoch,
    string OperationalStatus,
    string OperationalStatusAr,
    bool IsTimeTrusted,
    DateTimeOffset WritingCutoffUtc,
    DateTimeOffset ReadCutoffUtc,
    DateTimeOffset SubscriptionEndsAtUtc,
    int RemainingOfflineMinutes,
    long MaxCashPerOrderMinor,
    long MaxCashWindowMinor,
    long ConsumedCashWindowMinor,
    long RemainingCashWindowMinor,
    IReadOnlyList<string> AllowedActions);
