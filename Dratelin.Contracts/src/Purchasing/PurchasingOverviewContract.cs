/*
 * Immutable purchasing snapshot for one tenant and branch: actor permissions, suppliers, recent
 * purchases, payments and returns, with money held as long minor-unit amounts.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Purchasing
{
    /// <summary>
    /// As a positional record it compares by value, but its lists compare by reference.
    /// </summary>
    public sealed record PurchasingOverviewContract(
        Guid TenantId,
        Guid BranchId,
        string CurrencyCode,
        int MinorUnitScale,
        PurchasingActorPermissionsContract Permissions,
        IReadOnlyList<SupplierSummaryContract> Suppliers,
        IReadOnlyList<PurchaseSummaryContract> RecentPurchases,
        IReadOnlyList<SupplierPaymentContract> RecentPayments,
        IReadOnlyList<SupplierReturnContract> RecentReturns,
        long? TotalBranchPayablesOutstandingMinor);
}
