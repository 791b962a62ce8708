/*
 * Holds one financial movement as an immutable positional record whose members compare by value,
 * so two instances with equal fields are equal.
 */
namespace Dratelin.Contracts.Finance;

/// <summary>
/// Only the fields marked with a question mark may be null, and the record itself checks none of
/// the values it is given.
/// </summary>
public sealed record FinancialMovementItemContract(
    Guid Id,
    string MovementNumber,
    string SourceTypeCode,
    Guid SourceId,
    string DirectionCode,
    string MovementTypeCode,
    string PaymentMethodCode,
    string PaymentMethodLabelAr,
    bool AffectsPhysicalCashCount,
    string CurrencyCode,
    int MinorUnitScale,
    long AmountMinor,
    Guid CashBoxId,
    Guid? CashShiftId,
    Guid? OriginalMovementId,
    string? ExternalReference,
    string SettlementStatusCode,
    string? ReasonAr,
    Guid ActorUserId,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset PostedAtUtc);
