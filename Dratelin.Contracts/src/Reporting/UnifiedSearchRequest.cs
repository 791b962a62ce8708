/*
 * Carries a search query with optional scope, branch filter and paging.
 */
using System;

namespace Dratelin.Contracts.Reporting;

public sealed record UnifiedSearchRequest(
    string Query,
    string? Scope = null,
    Guid? BranchId = null,
    int Page = 1,
    int PageSize = 20);
