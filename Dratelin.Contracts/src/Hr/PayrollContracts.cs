/*
 * Declares positional records carrying a payroll run, its per-employee lines and a salary update
 * request; each run response nests its lines as a list.
 */
using System;
using System.Collections.Generic;

namespace Dratelin.Contracts.Hr
{
    /// <summary>
    /// Record equality compares Lines by list reference, so runs with equal lines in separate lists
    /// are unequal; only the approval, disbursement and cancellation times are nullable.
    /// </summary>
    public sealed record PayrollRunResponse(
        Guid Id,
        Guid TenantId,
        Guid BranchId,
        string PayrollRunNumber,
        string PeriodYearMonth,
        DateTimeOffset StartDateUtc,
        DateTimeOffset EndDateUtc,
        string Status,
        long TotalBasicSalaryMinor,
        long TotalCommissionsMinor,
        long TotalAttendanceBonusMinor,
        long TotalAttendanceDeductionMinor,
        long TotalAdvancesDeductedMinor,
        long TotalNetPayableMinor,
        string CashDisbursementVoucherNumber,
        DateTimeOffset PreparedAtUtc,
        DateTimeOffset? ApprovedAtUtc,
        DateTimeOffset? DisbursedAtUtc,
        DateTimeOffset? CancelledAtUtc,
        List<PayrollLineResponse> Lines);

    /// <summary>
    /// Amounts are whole long values with no fractional part.
    /// </summary>
    public sealed record PayrollLineResponse(
        Guid Id,
        Guid EmployeeId,
        long BasicSalaryMinor,
        long CommissionsAccruedMinor,
        long AttendanceBonusMinor,
        long AttendanceDeductionMinor,
        long AdvancesDeductedMinor,
        long NetPayableMinor,
        string DetailsJson);

    public sealed record UpdateEmployeeCompensationRequest(long BaseSalaryMinor);
}
