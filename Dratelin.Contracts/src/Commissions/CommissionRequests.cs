/*
 * Immutable request records carry commission rule data for creating, updating and approving a
 * rule; only creation supplies a branch and rule code, while update and approval each carry an
 * expected version number.
 */
namespace Dratelin.Contracts.Commissions;

public sealed record CreateCommissionRuleRequest(
    Guid? BranchId,
    string RuleCode,
    string DisplayNameAr,
    string TargetKindCode,
    Guid? TargetEmployeeId,
    string? TargetDepartmentOrGroupCode,
    string? ApplicableTaskCode,
    string CalculationMethodCode,
    long FixedAmountMinor,
    int PercentageBasisPoints,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? EffectiveToUtc);

/// <summary>
/// Mirrors the creation fields except BranchId and RuleCode, which this request does not carry.
/// </summary>
public sealed record UpdateCommissionRuleRequest(
    string DisplayNameAr,
    string TargetKindCode,
    Guid? TargetEmployeeId,
    string? TargetDepartmentOrGroupCode,
    string? ApplicableTaskCode,
    string CalculationMethodCode,
    long FixedAmountMinor,
    int PercentageBasisPoints,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? EffectiveToUtc,
    long ExpectedVersion);

public sealed record ApproveCommissionRuleRequest(long ExpectedVersion);
