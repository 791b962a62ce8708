/*
 * Carries a report request: its kind, an optional branch and date window, and paging that defaults
 * to page 1 of 50.
 */
namespace Dratelin.Contracts.Reporting;

public sealed record GetReportQuery(
    string Kind,
    Guid? BranchId = null,
    DateTimeOffset? DateFromUtc = null,
    DateTimeOffset? DateToUtc = null,
    int Page = 1,
    int PageSize = 50);
