/*
 * Request bodies for asking for, approving and adjusting an employee advance, with amounts held as
 * whole long values.
 */
namespace Dratelin.Contracts.Hr;

public sealed record RequestAdvanceRequest(
    Guid BranchId,
    Guid EmployeeId,
    long RequestedAmountMinor,
    string RequestReasonAr,
    string SettlementPeriodYearMonth);

/// <summary>
/// CashBoxId may be omitted, in which case it is null.
/// </summary>
public sealed record ApproveAdvanceRequest(
    long ApprovedAmountMinor,
    Guid? CashBoxId = null);

public sealed record AdjustAdvanceRequest(
    long NewApprovedAmountMinor,
    string AdjustmentReasonAr);
