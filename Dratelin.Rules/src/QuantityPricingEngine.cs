/*
 * Declares the input for one quantity price rule and the effective unit price result, with prices
 * in minor units.
 */
namespace Dratelin.Rules;

public sealed record PriceRuleEvaluationInput(
    Guid RuleId,
    string RuleNameAr,
    string RuleKind,
    decimal MinQuantity,
    decimal? DiscountPercentage,
    long? FixedPriceMinor,
    bool IsActive);

public readonly record struct CalculatedUnitPriceResult(
    long EffectiveUnitPriceMinor,
    Guid? AppliedRuleId,
    string? RuleNameAr,
    bool IsFloorEnforced);
