/*
 * Immutable payroll line totals in minor units, produced by CalculatePayrollLine.
 */
namespace Dratelin.Rules;

public sealed record PayrollLineCalculationResult(
    long BasicSalaryMinor,
    long CommissionsAccruedMinor,
    long AttendanceBonusMinor,
    long AttendanceDeductionMinor,
    long AdvancesDeductedMinor,
    long NetPayableMinor
);
