/*
 * Immutable positional record with the input for creating a price rule; ItemId may be null, and
 * effective dates are strings.
 */
namespace Dratelin.Contracts.Accounting;

using System;

public sealed record CreatePriceRuleRequest
(
    Guid? ItemId,
    string RuleNameAr,
    string RuleKind,
    decimal MinQuantity,
    decimal? DiscountPercentage,
    long? FixedPriceMinor,
    string EffectiveFromUtc,
    string? EffectiveToUtc
);
