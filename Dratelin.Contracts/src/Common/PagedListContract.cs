/*
 * Generic immutable record that carries one page of items with paging totals.
 */
namespace Dratelin.Contracts.Common;

public sealed record PagedListContract<TItem>(
    IReadOnlyList<TItem> Items,
    int PageNumber,
    int PageSize,
    long TotalCount,
    int TotalPages);
