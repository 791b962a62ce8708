/*
 * Immutable request naming an optional operation and row numbers; by default duplicates are
 * skipped and the channel is WEB.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Inventory;

public sealed record CommitCsvImportApiRequest(
    Guid? OperationId,
    IReadOnlyList<int>? SelectedRowNumbers = null,
    bool SkipDuplicateConflicts = true,
    string SourceChannel = "WEB");
