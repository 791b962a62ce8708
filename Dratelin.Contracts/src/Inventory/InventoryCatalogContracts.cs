/*
 * Immutable records that carry inventory data: one holds yes/no flags for what the acting user may
 * do, and the other summarizes a stock location and its kind.
 */
namespace Dratelin.Contracts.Inventory
{
    public sealed record InventoryActorPermissionsContract(
        bool CanRead,
        bool CanEdit,
        bool CanReadCost,
        bool CanWriteCost,
        bool CanEditPrice,
        bool CanCount,
        bool CanAdjust,
        bool CanReserve,
        bool CanIssue,
        bool CanPartReturn,
        bool CanImportPreview,
        bool CanImportApply);

    /// <summary>
    /// Positional record, so two summaries compare equal only when every field matches, including
    /// IsDefaultForKind.
    /// </summary>
    public sealed record StockLocationSummaryContract(
        System.Guid LocationId,
        string LocationCode,
        string NameAr,
        string KindCode,
        string KindLabelAr,
        bool IsDefaultForKind);
}
