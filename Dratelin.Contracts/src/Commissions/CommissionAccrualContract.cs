/*
 * Defines the commission accrual data shapes: a flat summary row, a detail record wrapping that
 * summary with payout-approval fields, and a batch approval request.
 */
namespace Dratelin.Contracts.Commissions;

/// <summary>
/// Money fields are long counts of minor currency units; CommissionPayoutId is nullable.
/// </summary>
public sealed record CommissionAccrualSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string AccrualNumber,
    Guid WorkTaskId,
    string TaskNumber,
    Guid EmployeeId,
    string EmployeeDisplayName,
    Guid RuleVersionId,
    string RuleCode,
    string SourceTypeCode,
    Guid SourceId,
    string SourceDocumentNumber,
    string CalculationMethodCode,
    long CalculationBaseAmountMinor,
    string RateOrFixedDescriptionAr,
    long AccruedAmountMinor,
    string StatusCode,
    string StatusLabelAr,
    DateTimeOffset AccruedAtUtc,
    Guid? CommissionPayoutId,
    string PayoutNumber,
    string PayrollReservationRef,
    long Version);

/// <summary>
/// Approver and approval time are nullable.
/// </summary>
public sealed record CommissionAccrualContract(
    CommissionAccrualSummaryContract Summary,
    Guid? ApprovedForPayoutByUserId,
    DateTimeOffset? ApprovedForPayoutAtUtc,
    string StatusReasonAr);

/// <summary>
/// Pairs an OperationId with the accrual ids to approve.
/// </summary>
public sealed record ApproveCommissionAccrualsRequest(
    Guid OperationId,
    Guid[] AccrualIds);
