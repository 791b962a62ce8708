/*
 * Defines two immutable records for commission adjustments: a request that names an existing
 * accrual and the correction to apply, and a fuller record of the adjustment. Both carry the
 * amount as a long in minor units.
 */
namespace Dratelin.Contracts.Commissions;

/// <summary>
/// Records a correction applied against an existing accrual row.
/// </summary>
public sealed record CommissionAdjustmentRequest(
    Guid OperationId,
    Guid OriginalAccrualId,
    string AdjustmentKindCode,
    long AdjustmentAmountMinor,
    string ReasonAr,
    string RelatedSourceTypeCode,
    Guid? RelatedSourceId);

/// <summary>
/// Repeats every request field except OperationId, and adds tenant, branch, employee, accrual
/// number, Arabic kind label, the adjusting user, a UTC timestamp and a version.
/// </summary>
public sealed record CommissionAdjustmentContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string AdjustmentNumber,
    Guid OriginalAccrualId,
    string OriginalAccrualNumber,
    Guid EmployeeId,
    string EmployeeDisplayName,
    string AdjustmentKindCode,
    string AdjustmentKindLabelAr,
    long AdjustmentAmountMinor,
    string ReasonAr,
    string RelatedSourceTypeCode,
    Guid? RelatedSourceId,
    Guid AdjustedByUserId,
    DateTimeOffset AdjustedAtUtc,
    long Version);
