/*
 * Immutable request to create a cash box; the branch-default flag and assigned employee are
 * optional and default to false and null.
 */
namespace Dratelin.Contracts.Finance;

public sealed record CreateCashBoxRequest(
    Guid OperationId,
    string CashBoxCode,
    string DisplayName,
    string CashBoxKindCode,
    bool IsDefaultForBranch = false,
    Guid? AssignedEmployeeId = null);
