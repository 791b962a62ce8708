/*
 * Carries purchase summaries, a total count, and flags for reading cost and payables.
 */
namespace Dratelin.Contracts.Purchasing;

public sealed record PurchaseListResponseContract(
    IReadOnlyList<PurchaseSummaryContract> Items,
    int TotalCount,
    bool CanReadCost,
    bool CanReadPayables);
