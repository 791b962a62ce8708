/*
 * Carries one quarantined stock line as an immutable positional record, with its quantities,
 * optional serial and repair-order links, status and reason text, timestamps and a row version.
 */
namespace Dratelin.Contracts.Inventory;

/// <summary>
/// Record equality compares every member, including RowVersion.
/// </summary>
public sealed record QuarantineItemContract(
    Guid QuarantineItemId,
    Guid BranchId,
    Guid VariantId,
    string Sku,
    string ItemNameAr,
    Guid? SerializedUnitId,
    string? SerialOrImei,
    Guid? SourceRepairOrderId,
    Guid? SourceIssueLineId,
    int TotalQuantity,
    int ResolvedQuantity,
    int RemainingQuantity,
    decimal? UnitCostMinorSnapshot,
    string StatusCode,
    string StatusLabelAr,
    string IntakeReasonAr,
    string? ResolutionReasonAr,
    string? SupplierReturnReference,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    long RowVersion);
