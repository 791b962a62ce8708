namespace Dratelin.Rules;

/// <summary>Immutable commission rule candidate. Does not persist rules or payroll math.</summary>
public sealed record CommissionRuleCandidate(
    Guid RuleId,
    int VersionNumber,
    string RuleCode,
    string DisplayNameAr,
    CommissionTargetKind TargetKind,
    Guid? TargetEmployeeId,
    string? TargetDepartmentOrGroupCode,
    Guid? BranchId,
    string? ApplicableTaskCode,
    CommissionCalculationMethod CalculationMethod,
    long FixedAmountMinor,
    int PercentageBasisPoints,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? EffectiveToUtc,
    CommissionRuleStatus Status);

/// <summary>Resolution outcome with priority rank and Arabic conflict text when applicable.</summary>
public sealed record CommissionResolutionResult(
    bool HasMatch,
    CommissionRuleCandidate? MatchedRule,
    bool HasConflict,
    string? ConflictMessageAr,
    int PriorityRank);

/// <summary>Descriptive calculation breakdown in minor units.</summary>
public sealed record CommissionCalculationResult(
    long AccruedAmountMinor,
    long CalculationBaseAmountMinor,
    string DescriptionAr);

/// <summary>Canonical validation outcome for commission rule shapes.</summary>
public sealed record CommissionRuleValidationResult(
    bool IsValid,
    string? ErrorCode,
    string? ErrorMessageAr);
