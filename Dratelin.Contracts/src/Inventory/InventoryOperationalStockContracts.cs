/*
 * Four immutable positional records, each wrapping one inventory entity contract alongside the
 * same IsReplay flag and OperationId pair, so every mutation response shares one shape.
 */
using System;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// As records, these compare by value across all three members.
/// </summary>
public sealed record RepairPartIssueLineMutationResponseContract(
    RepairPartIssueLineContract IssueLine,
    bool IsReplay,
    Guid OperationId);

public sealed record QuarantineItemMutationResponseContract(
    QuarantineItemContract QuarantineItem,
    bool IsReplay,
    Guid OperationId);

public sealed record CountSessionMutationResponseContract(
    CountSessionContract Session,
    bool IsReplay,
    Guid OperationId);

public sealed record CsvImportBatchMutationResponseContract(
    CsvImportBatchContract Batch,
    bool IsReplay,
    Guid OperationId);
