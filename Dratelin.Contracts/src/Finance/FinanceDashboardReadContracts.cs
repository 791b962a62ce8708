using System;

namespace Dratelin.Contracts.Finance;

/// <summary>
/// Account Branch member eligible to approve shift difference (same eligibility as close-time approval candidates).
/// </summary>
public sealed record CashShiftEligibleApproverContract(Guid UserId, string DisplayName);

/// <summary>
/// Aggregated financial dashboard read model for a branch and date range.
/// Consumers (API, MAUI) build UI from this single contract — do not duplicate aggregation logic in the client.
/// All amount string fields in <see cref="DailyFinancialMetricsContract"/> use integer minor-unit formatting invariant.
/// </summary>
public sealed record DailyJournalDashboardContract(
    Guid TenantId,
    Guid BranchId,
    string BranchDisplayName,
    DateTimeOffset FilterFromUtc,
    DateTimeOffset FilterToUtc,
    DailyFinancialMetricsContract Metrics,
    CashShiftSummaryContract[] ActiveOrRecentShifts,
    DailyOfflinePendingItemContract[] PendingOfflineItems,
    FinancialMovementItemContract[] Movements,
    string DateFilterModeCode = "OCCURRED_AT",
    CashTransferContract[]? RecentTransfers = null,
    /// <summary>Aggregate outstanding supplier payable (minor units), when reporting is available.</summary>
    long? TotalSupplierPayableMinor = null,
    /// <summary>Number of active suppliers with positive open payable, when reporting is available.</summary>
    int SuppliersWithOpenPayableCount = 0,
    CashShiftEligibleApproverContract[]? EligibleDeltaApprovers = null,
    /// <summary>ISO-4217 for amounts in this envelope (empty when unknown).</summary>
    string CurrencyCode = "",
    /// <summary>Minor-unit decimal scale (e.g. 2 for BDT/USD).</summary>
    int MinorUnitScale = 2);
