/*
 * Declares immutable response records for a branch: one summarizing its settings, feature flags
 * and archive state, and one previewing what archiving it would touch.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// ArchivedReason and ArchivedAtUtc are nullable, so either can be absent from a summary.
/// </summary>
public sealed record BranchSummaryResponse(
    Guid BranchId,
    string BranchCode,
    string DisplayName,
    bool IsActive,
    string? Phone,
    string? AddressLine,
    string EffectiveActivityMode,
    bool RepairsEnabled,
    bool SalesEnabled,
    bool InventoryEnabled,
    bool ShiftsEnabled,
    bool ApprovalsEnabled,
    bool DepartmentsEnabled,
    Guid? DefaultCashBoxId,
    long Version,
    string? ArchivedReason,
    DateTimeOffset? ArchivedAtUtc);

/// <summary>
/// The counts and CanArchive are carried as plain values, and the record itself computes none of
/// them.
/// </summary>
public sealed record BranchArchiveImpactPreviewResponse(
    Guid BranchId,
    string BranchCode,
    string DisplayName,
    bool CanArchive,
    int ActiveBranchesRemainingAfterArchive,
    long HistoricalOrderCount,
    int ScopedRoleAssignmentCount,
    int PrimaryEmployeeCount,
    string SummaryAr,
    IReadOnlyList<string> WarningsAr);
