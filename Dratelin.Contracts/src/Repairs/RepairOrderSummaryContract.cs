/*
 * Holds an immutable summary of one repair order: its IDs, ready-to-show customer, device, status
 * and warranty text, flags, version and timestamps, with money figures nested in a separate
 * financial summary.
 */
namespace Dratelin.Contracts.Repairs;

/// <summary>
/// As a positional sealed record, equality compares every member by value, so summaries differing
/// only in Version or UpdatedAtUtc are unequal.
/// </summary>
public sealed record RepairOrderSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string OrderNumber,
    Guid CustomerId,
    string CustomerName,
    string CustomerPrimaryPhone,
    Guid DeviceId,
    Guid CategoryId,
    string DeviceDisplayLabel,
    string SerialOrImei,
    string IntakeSummaryAr,
    string WorkStatusCode,
    string WorkStatusLabelAr,
    string CustodyStatusCode,
    string CustodyStatusLabelAr,
    RepairFinancialSummaryContract FinancialSummary,
    Guid? AssignedEmployeeId,
    string AssignedWorkerName,
    Guid? OriginWarrantyOrderId,
    string WarrantyEligibilityCode,
    string WarrantyEligibilityLabelAr,
    DateTimeOffset? WarrantyEndsAtUtc,
    bool LastCustodyDiscrepancyFlag,
    bool IsClosedLocked,
    string ReconciliationStatus,
    long Version,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
