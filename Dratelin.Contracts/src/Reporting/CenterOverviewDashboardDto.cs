namespace Dratelin.Contracts.Reporting;

/// <summary>
/// Read-only aggregated KPIs for the main center (Master tenant) dashboard.
/// </summary>
/// <param name="TenantId">Tenant identifier.</param>
/// <param name="BranchId">Optional branch filter.</param>
/// <param name="DateFromUtc">Window start.</param>
/// <param name="DateToUtc">Window end.</param>
/// <param name="GrossSalesMinor">Gross sales in minor units.</param>
/// <param name="NetSalesMinor">Net sales in minor units.</param>
/// <param name="ReturnsMinor">Returns in minor units.</param>
/// <param name="CashCollectedMinor">Cash collected in minor units.</param>
/// <param name="ExternalCardCollectedMinor">External card machine collected in minor units.</param>
/// <param name="WalletCollectedMinor">Wallet collections in minor units.</param>
/// <param name="CustomerReceivablesRecognizedMinor">Recognized customer receivables in minor units.</param>
/// <param name="CustomerReceivablesCollectedMinor">Collected customer receivables in minor units.</param>
/// <param name="ExpensesMinor">Expenses in minor units.</param>
/// <param name="InternalCashTransfersMinor">Internal cash transfers in minor units.</param>
/// <param name="PendingLocalCollectionsMinor">Pending local collections in minor units.</param>
/// <param name="InCustodyRepairsCount">Repairs in custody.</param>
/// <param name="InProgressRepairsCount">Repairs in progress.</param>
/// <param name="ReadyForDeliveryRepairsCount">Ready for delivery repairs.</param>
/// <param name="DeliveredTodayRepairsCount">Delivered today repairs.</param>
/// <param name="OverdueRepairsCount">Overdue repairs.</param>
/// <param name="LowStockItemsCount">Low stock items.</param>
/// <param name="TotalInventoryValuationMinor">Optional inventory valuation.</param>
/// <param name="TotalOutstandingReceivablesMinor">Operational receivables outstanding.</param>
/// <param name="TotalOutstandingSupplierDebtMinor">Supplier debt outstanding.</param>
/// <param name="TotalCommissionsAccruedMinor">Commissions accrued.</param>
/// <param name="TotalCommissionsPaidMinor">Commissions paid.</param>
/// <param name="GeneratedAtUtc">When the snapshot was generated.</param>
public sealed record CenterOverviewDashboardDto(
    Guid TenantId,
    Guid? BranchId,
    DateTimeOffset DateFromUtc,
    DateTimeOffset DateToUtc,
    long GrossSalesMinor,
    long NetSalesMinor,
    long ReturnsMinor,
    long CashCollectedMinor,
    long ExternalCardCollectedMinor,
    long WalletCollectedMinor,
    long CustomerReceivablesRecognizedMinor,
    long CustomerReceivablesCollectedMinor,
    long ExpensesMinor,
    long InternalCashTransfersMinor,
    long PendingLocalCollectionsMinor,
    int InCustodyRepairsCount,
    int InProgressRepairsCount,
    int ReadyForDeliveryRepairsCount,
    int DeliveredTodayRepairsCount,
    int OverdueRepairsCount,
    int LowStockItemsCount,
    long? TotalInventoryValuationMinor,
    long TotalOutstandingReceivablesMinor,
    long TotalOutstandingSupplierDebtMinor,
    long TotalCommissionsAccruedMinor,
    long TotalCommissionsPaidMinor,
    DateTimeOffset GeneratedAtUtc);
