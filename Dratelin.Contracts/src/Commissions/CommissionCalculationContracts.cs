/*
 * Immutable positional records pair a commission preview request, holding employee, task and net
 * amounts, with a response reporting the matched rule, any conflict and projected amounts.
 */
namespace Dratelin.Contracts.Commissions;

public sealed record CommissionPreviewRequest(
    Guid EmployeeId,
    string DepartmentGroupCode,
    Guid? BranchId,
    string TaskCode,
    long NetLaborFeeMinor,
    long NetSaleMinor,
    DateTimeOffset? SimulatedEventTimeUtc);

/// <summary>
/// Only ConflictMessageAr and MatchedRuleId are nullable here.
/// </summary>
public sealed record CommissionPreviewResponseContract(
    bool HasMatchingRule,
    bool HasConflict,
    string? ConflictMessageAr,
    Guid? MatchedRuleId,
    string MatchedRuleCode,
    string MatchedRuleNameAr,
    int PriorityRank,
    string CalculationMethodCode,
    long ProjectedAccruedAmountMinor,
    long ProjectedBaseAmountMinor,
    string CalculationBasisDescriptionAr);
