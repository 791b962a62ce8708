/*
 * Immutable records carry a billing plan to callers. Each plan nests its current version, which
 * holds the included quotas, feature switches and lists of prices and addons.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Billing;

/// <summary>
/// Positional record, so two instances are equal when every property matches.
/// </summary>
public sealed record BillingPlanDto(
    Guid PlanId,
    string Code,
    string DisplayNameAr,
    string DescriptionAr,
    string Category,
    int SortOrder,
    bool IsActive,
    bool AllowsWindowsApp,
    int DefaultTrialDays,
    PlanVersionDto CurrentVersion);


/// <summary>
/// Storage quota is in bytes, stored as a long.
/// </summary>
public sealed record PlanVersionDto(
    Guid VersionId,
    Guid PlanId,
    int VersionNumber,
    bool IsPublished,
    bool IsPubliclyVisible,
    bool IsSalesStopped,
    DateTimeOffset? PublishedAtUtc,
    int IncludedBranches,
    int IncludedMemberSeats,
    int IncludedStations,
    long IncludedStorageBytes,
    bool SupportsRepairs,
    bool SupportsSales,
    bool SupportsInventory,
    bool SupportsShifts,
    bool SupportsApprovals,
    bool SupportsDepartments,
    bool SupportsCustomRoles,
    IReadOnlyList<PlanPriceDto> Prices,
    IReadOnlyList<PlanAddonDto> Addons);
