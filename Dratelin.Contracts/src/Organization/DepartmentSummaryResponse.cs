namespace Dratelin.Contracts.Organization;

/// <summary>
/// One read-model row (no aggregate hydration).
/// </summary>
public sealed record DepartmentSummaryResponse(
    Guid DepartmentId,
    Guid BranchId,
    string DepartmentCode,
    string DisplayName,
    bool IsActive,
    long Version);
