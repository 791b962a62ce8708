/*
 * Immutable positional records describe inventory operation results: one wraps a single item
 * mutation, the other a CSV import batch with its row counters, permission outcome and rows.
 */
using System.ComponentModel.DataAnnotations;

namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Wraps the item summary with a replay flag and operation id; record equality compares all three
/// values.
/// </summary>
public sealed record InventoryItemMutationResponseContract(
    InventoryItemSummaryContract Item,
    bool IsReplay,
    Guid OperationId);

/// <summary>
/// CommittedAtUtc is nullable, but CreatedAtUtc is not. The row counters are plain ints, and this
/// record checks no range on them.
/// </summary>
public sealed record CsvImportBatchContract(
    Guid BatchId,
    Guid BranchId,
    string BatchNumber,
    string TargetKindCode,
    string TargetKindLabelAr,
    string StatusCode,
    string StatusLabelAr,
    string OriginalFileNameSanitized,
    string FileSha256Hex,
    string ColumnMappingJson,
    int TotalRows,
    int ValidCreateRows,
    int ValidUpdateRows,
    int ErrorRows,
    int DuplicateConflictRows,
    int CommittedRows,
    int SkippedRows,
    bool TouchesSalePrice,
    bool TouchesCostOrOpeningStock,
    bool CanCommitWithCurrentPermissions,
    IReadOnlyList<string> MissingPermissionsForCommit,
    IReadOnlyList<CsvImportBatchRowContract> Rows,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? CommittedAtUtc,
    long RowVersion);
