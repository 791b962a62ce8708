namespace Dratelin.Contracts.Organization;

/// <summary>
/// One org_cash_box row (no aggregate hydration).
/// </summary>
public sealed record CashBoxSummaryResponse(
    Guid CashBoxId,
    Guid BranchId,
    string CashBoxCode,
    string DisplayName,
    string CurrencyCode,
    int MinorUnitScale,
    bool IsDefaultForBranch,
    string Status);
