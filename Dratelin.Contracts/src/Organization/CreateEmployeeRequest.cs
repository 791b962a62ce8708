namespace Dratelin.Contracts.Organization;

/// <param name="DepartmentId">Optional structural link for internal staff or contractor when required by module rules.</param>
/// <param name="WorkerKind">InternalStaff | Contractor | TemporaryProject (case-insensitive).</param>
public sealed record CreateEmployeeRequest(
    Guid OperationId,
    Guid PrimaryBranchId,
    Guid? DepartmentId,
    Guid? LinkedUserId,
    string EmployeeCode,
    string FullName,
    string PhoneNumber,
    string JobTitleAr,
    string WorkerKind);
