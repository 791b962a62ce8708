/*
 * Immutable data-transfer records describe a tenant's current subscription: plan and version,
 * status, billing period dates, branch, seat, station and storage allowances, enabled features and
 * per-resource quota usage. No value is computed or checked here, so totals and remaining counts
 * are exactly what the constructing code supplied.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Billing;

/// <summary>
/// Positional record, so equality compares members by value, but the two lists compare by
/// reference, not by content.
/// </summary>
public sealed record CenterSubscriptionOverviewDto(
    Guid SubscriptionId,
    Guid TenantId,
    Guid PlanId,
    string PlanCode,
    string PlanDisplayNameAr,
    Guid PlanVersionId,
    int VersionNumber,
    string Status,
    string StatusAr,
    string BillingCycle,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset CurrentPeriodStartsAtUtc,
    DateTimeOffset CurrentPeriodEndsAtUtc,
    DateTimeOffset? CommercialExpiresAtUtc,
    int IncludedBranches,
    int ExtraBranchesCount,
    int TotalBranchesAllowed,
    int IncludedSeats,
    int ExtraSeatsCount,
    int TotalSeatsAllowed,
    int IncludedStations,
    long IncludedStorageBytes,
    bool AllowsWindowsApp,
    IReadOnlyList<SubscriptionQuotaUsageDto> Quotas,
    IReadOnlyList<string> EnabledFeatures,
    DateTimeOffset? CancellationEffectiveAtUtc,
    bool HasPendingScheduledChange
);

/// <summary>
/// One quota entry per resource kind; Remaining is stored as given and not derived from MaxAllowed
/// and CurrentUsed.
/// </summary>
public sealed record SubscriptionQuotaUsageDto(
    string ResourceKind,
    string ResourceNameAr,
    long MaxAllowed,
    long CurrentUsed,
    long Remaining
);
