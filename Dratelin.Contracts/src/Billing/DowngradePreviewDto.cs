/*
 * Reports active branch and seat counts, target limits and surpluses, plus optional branch and
 * user lists for selection.
 */
namespace Dratelin.Contracts.Billing;

public sealed record DowngradePreviewDto(
    int CurrentActiveBranches,
    int TargetMaxBranches,
    int SurplusBranches,
    int CurrentActiveSeats,
    int TargetMaxSeats,
    int SurplusSeats,
    bool RequiresSelection,
    IReadOnlyList<SelectableBranchResourceDto>? ActiveBranches,
    IReadOnlyList<SelectableUserResourceDto>? ActiveUsers
);
