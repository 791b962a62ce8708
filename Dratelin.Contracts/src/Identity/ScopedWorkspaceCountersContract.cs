/*
 * Immutable record of totals for one tenant; the branch id and the purchase-cost total may be
 * null.
 */
namespace Dratelin.Contracts.Identity;

public sealed record ScopedWorkspaceCountersContract(
    Guid TenantId,
    Guid? FilteredBranchId,
    long TotalVisibleItems,
    long TotalQuotedPriceMinor,
    long? TotalPurchaseCostMinor,
    long TotalVisibleAttachments);
