/*
 * Immutable read model for a repair order that is ready for pickup but still unclaimed, with its
 * customer, follow-up state and balance due.
 */
namespace Dratelin.Contracts.Repairs;

/// <summary>
/// The balance is a whole number of minor units, carried with its currency code and scale rather
/// than as a decimal.
/// </summary>
public sealed record UnclaimedReadyOrderContract(
    Guid OrderId,
    string OrderNumber,
    Guid CustomerId,
    string CustomerName,
    string CustomerPrimaryPhone,
    string DeviceDisplayLabel,
    DateTimeOffset ReadyForPickupSinceUtc,
    int DaysReadyUnclaimed,
    int BranchReminderThresholdDays,
    bool IsOverdueForFollowUp,
    int FollowUpCount,
    DateTimeOffset? LastFollowUpAtUtc,
    DateTimeOffset? NextFollowUpDueAtUtc,
    long BalanceDueMinor,
    string CurrencyCode,
    int MinorUnitScale);
