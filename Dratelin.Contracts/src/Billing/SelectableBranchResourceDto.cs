/*
 * One selectable branch: its id, code, display name and primary-branch flag.
 */
namespace Dratelin.Contracts.Billing;

public sealed record SelectableBranchResourceDto(
    Guid BranchId,
    string BranchCode,
    string DisplayName,
    bool IsPrimaryBranch
);
