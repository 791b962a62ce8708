/*
 * Immutable record holding one page of customer summaries plus the total count across all pages.
 */
namespace Dratelin.Contracts.CustomersAndDevices
{
    public sealed record PagedCustomersResponseContract(
        int TotalCount,
        int Page,
        int PageSize,
        System.Collections.Generic.IReadOnlyList<CustomerSummaryContract> Items
    );
}
