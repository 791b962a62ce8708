namespace Dratelin.Contracts.Workspace;

/// <summary>
/// Workspace search response — the orders of a branch that match a normalized search token.
/// </summary>
public sealed record WorkspaceSearchResponseContract(
    Guid BranchId,
    string NormalizedToken,
    IReadOnlyList<WorkspaceOrderRowContract> Orders);
