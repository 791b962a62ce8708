/*
 * Names a target plan version for an upgrade preview; extra counts default to zero.
 */
namespace Dratelin.Contracts.Billing;

public sealed record UpgradePreviewRequest(
    Guid TargetPlanVersionId,
    int ExtraBranchesCount = 0,
    int ExtraSeatsCount = 0
);
