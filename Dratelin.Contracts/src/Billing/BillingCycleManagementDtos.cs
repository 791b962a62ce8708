/*
 * Immutable record types carrying billing data: a selectable user, a subscription change request
 * with its summary, a cancellation request and a grant request.
 */
namespace Dratelin.Contracts.Billing;

public sealed record SelectableUserResourceDto(
    Guid UserId,
    string DisplayName,
    string Email,
    bool IsOwner);

/// <summary>
/// Apart from ChangeType, every member is nullable and may be left unset.
/// </summary>
public sealed record ApplySubscriptionChangeRequest(
    string ChangeType,
    Guid? TargetPlanVersionId,
    string? TargetBillingCycle,
    int? TargetExtraBranches,
    int? TargetExtraSeats,
    IReadOnlyList<Guid>? RetainedActiveBranchIds,
    IReadOnlyList<Guid>? RetainedActiveUserIds);

public sealed record SubscriptionChangeSummaryDto(
    Guid ChangeId,
    Guid SubscriptionId,
    string ChangeType,
    string Status,
    string StatusAr,
    DateTimeOffset? ScheduledEffectiveAtUtc,
    DateTimeOffset? AppliedAtUtc);

public sealed record CancelSubscriptionRequest(string? ReasonAr);

/// <summary>
/// DurationDays is a non-nullable int, so a value is always supplied.
/// </summary>
public sealed record CreateSubscriptionGrantRequest(
    string GrantType,
    string? ReasonAr,
    string? ResourceKind,
    long? QuotaOverrideValue,
    int DurationDays);
