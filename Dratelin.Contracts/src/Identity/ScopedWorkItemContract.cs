/*
 * Immutable record bundling one work item's identifiers, customer and device details, amounts held
 * as long integers, a version counter and three capability flags.
 */
namespace Dratelin.Contracts.Identity;

/// <summary>
/// As a record, two instances compare equal when every positional value matches.
/// </summary>
public sealed record ScopedWorkItemContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string ReferenceNumber,
    string CustomerName,
    string CustomerPhone,
    string DeviceSummary,
    string StatusCode,
    long QuotedPriceMinor,
    long? PurchaseCostMinor,
    long? ProfitMarginMinor,
    string? InternalDiagnosticNote,
    string? DevicePasscode,
    Guid? AssignedTechnicianUserId,
    long Version,
    bool CanEdit,
    bool CanPerformTechnicianAction,
    bool CanDownloadAttachments,
    DateTimeOffset UpdatedAtUtc);
