/*
 * Immutable request record with operation id, department code and display name.
 */
namespace Dratelin.Contracts.Organization;

public sealed record CreateDepartmentRequest(
    Guid OperationId,
    string DepartmentCode,
    string DisplayName);
