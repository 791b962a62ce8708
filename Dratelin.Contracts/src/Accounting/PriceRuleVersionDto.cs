/*
 * Immutable positional record for one price rule version: the fields of CreatePriceRuleRequest
 * plus Id, RuleVersion and IsActive.
 */
namespace Dratelin.Contracts.Accounting;

using System;

public sealed record PriceRuleVersionDto
(
    Guid Id,
    Guid? ItemId,
    string RuleNameAr,
    int RuleVersion,
    string RuleKind,
    decimal MinQuantity,
    decimal? DiscountPercentage,
    long? FixedPriceMinor,
    string EffectiveFromUtc,
    string? EffectiveToUtc,
    bool IsActive
);
