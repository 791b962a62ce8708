/*
 * Names a target plan version for a downgrade preview; extra branches and seats default to zero.
 */
namespace Dratelin.Contracts.Billing;

public sealed record DowngradePreviewRequest(
    Guid TargetPlanVersionId,
    int TargetExtraBranches = 0,
    int TargetExtraSeats = 0
);
