/*
 * Immutable positional record carrying one employee's summary, with value-based equality supplied
 * by the record declaration.
 */
namespace Dratelin.Contracts.Organization;

/// <summary>
/// DepartmentId and LinkedUserId are nullable, so either may be absent.
/// </summary>
public sealed record EmployeeSummaryResponse(
    global::System.Guid EmployeeId,
    global::System.Guid PrimaryBranchId,
    global::System.Guid? DepartmentId,
    global::System.Guid? LinkedUserId,
    bool ConsumesMemberSeat,
    string EmployeeCode,
    string FullName,
    string PhoneNumber,
    string JobTitleAr,
    string WorkerKind,
    string Status,
    bool AssignableToNewWork,
    long Version,
    string ArchivedReason);
