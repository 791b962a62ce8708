/*
 * Immutable records that describe a commission rule. The summary record holds the rule's identity,
 * scope, target, calculation values, status and effective period. The full record wraps that
 * summary and adds who created the rule and when, plus optional approval data.
 */
namespace Dratelin.Contracts.Commissions;

public sealed record CommissionRuleContract(
    CommissionRuleSummaryContract Summary,
    Guid CreatedByUserId,
    Guid? ApprovedByUserId,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// As a record, this compares by value across every field, so two summaries with equal Id but
/// different Version are unequal.
/// </summary>
public sealed record CommissionRuleSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid? BranchId,
    string? BranchDisplayName,
    string RuleCode,
    string DisplayNameAr,
    string TargetKindCode,
    string TargetKindLabelAr,
    Guid? TargetEmployeeId,
    string? TargetEmployeeName,
    string? TargetDepartmentOrGroupCode,
    string? ApplicableTaskCode,
    string CalculationMethodCode,
    string CalculationMethodLabelAr,
    long FixedAmountMinor,
    int PercentageBasisPoints,
    string RateLabelAr,
    string StatusCode,
    string StatusLabelAr,
    int VersionNumber,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? EffectiveToUtc,
    long Version);
