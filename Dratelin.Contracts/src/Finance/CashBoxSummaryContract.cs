/*
 * Immutable record describing one cash box: its scope, currency, kind, assigned employee, status,
 * expected cash and open-shift state.
 */
namespace Dratelin.Contracts.Finance;

/// <summary>
/// The expected cash amount is a long integer in minor units, carried alongside MinorUnitScale.
/// </summary>
public sealed record CashBoxSummaryContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string CashBoxCode,
    string DisplayName,
    string CurrencyCode,
    int MinorUnitScale,
    string CashBoxKindCode,
    string CashBoxKindLabelAr,
    bool IsDefaultForBranch,
    Guid? AssignedEmployeeId,
    string? AssignedEmployeeName,
    string StatusCode,
    long CurrentPhysicalCashExpectedMinor,
    bool HasActiveOpenShift,
    Guid? ActiveShiftId,
    long Version);
