namespace Dratelin.Contracts.Common;

/// <summary>
/// Normalises <c>pageNumber</c> / <c>pageSize</c> for list queries. Page sizes
/// above <see cref="MaxPageSize"/> are capped; invalid sizes fall back to
/// <see cref="DefaultPageSize"/>.
/// </summary>
public static class PaginationBounds
{
    /// <summary>Default 1-indexed page.</summary>
    public const int DefaultPageNumber = 1;

    /// <summary>Default page size.</summary>
    public const int DefaultPageSize = 25;

    /// <summary>Hard ceiling — never trust a client-supplied <c>pageSize</c>.</summary>
    public const int MaxPageSize = 100;

    /// <summary>
    /// Replaces a <paramref name="pageNumber"/> below 1 with the default page,
    /// replaces a <paramref name="pageSize"/> below 1 with the default size and
    /// caps it at <c>MaxPageSize</c>. Returns the normalised pair as a tuple.
    /// </summary>
    public static (int Number, int Size) Normalize(int pageNumber, int pageSize)
    {
        // Only values below 1 are replaced, so a page past the last one passes through unchanged
        // and simply yields an empty page.
        var number = pageNumber < 1 ? DefaultPageNumber : pageNumber;
        // A size of zero or below gets the default of 25, not the minimum of 1. Anything over 100
        // is capped at 100, so 500 becomes 100 while 40 stays 40.
        var size = pageSize < 1
            ? DefaultPageSize
            : (pageSize > MaxPageSize ? MaxPageSize : pageSize);
        return (number, size);
    }
}
