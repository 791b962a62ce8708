/*
 * Immutable response records for point-of-sale reads and writes, where a sale detail nests its
 * summary with line, tender, return and correction lists.
 */
namespace Dratelin.Contracts.Pos;

/// <summary>
/// Only CartPricingFingerprint is nullable here; every list is declared non-nullable.
/// </summary>
public sealed record PosSaleDetailContract(
    PosSaleSummaryContract Summary,
    string? CartPricingFingerprint,
    IReadOnlyList<PosSaleLineContract> Lines,
    IReadOnlyList<PosSaleTenderContract> Tenders,
    IReadOnlyList<PosReturnDetailContract> Returns,
    IReadOnlyList<PosCorrectionContract> Corrections);

/// <summary>
/// Monetary values elsewhere are read against CurrencyCode and MinorUnitScale.
/// </summary>
public sealed record PosOverviewContract(
    Guid TenantId,
    Guid BranchId,
    string CurrencyCode,
    int MinorUnitScale,
    PosActorPermissionsContract Permissions,
    PosBranchPolicySummaryContract Policy,
    IReadOnlyList<PosCatalogServiceOptionContract> Services,
    IReadOnlyList<PosEligibleOverrideApproverContract> EligibleOverrideApprovers,
    IReadOnlyList<PosSaleSummaryContract> RecentSales,
    IReadOnlyList<PosReturnDetailContract> RecentReturns);

/// <summary>
/// TotalCount is stored separately, so it need not equal Items.Count.
/// </summary>
public sealed record PosSaleListResponseContract(
    IReadOnlyList<PosSaleSummaryContract> Items,
    int TotalCount);

public sealed record PosSaleMutationResponseContract(
    PosSaleDetailContract Sale,
    bool IsReplay,
    Guid OperationId);
