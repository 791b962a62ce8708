/*
 * Defines immutable data contracts for commission work tasks: one record carries a task's source,
 * employee, net amounts, approval state and version, and another carries a request to approve a
 * task.
 */
namespace Dratelin.Contracts.Commissions;

/// <summary>
/// As a positional record, two instances compare equal only when every member matches, Version
/// included.
/// </summary>
public sealed record WorkTaskContract(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    string TaskNumber,
    string SourceTypeCode,
    Guid SourceId,
    Guid? SourceLineId,
    string SourceNumber,
    Guid EmployeeId,
    string EmployeeDisplayName,
    string TaskCode,
    string TaskTitleAr,
    long NetLaborFeeMinor,
    long NetPartsPriceMinor,
    string ApprovalStatusCode,
    string ApprovalStatusLabelAr,
    Guid RecordedByUserId,
    Guid? ApprovedByUserId,
    DateTimeOffset? ApprovedAtUtc,
    DateTimeOffset CompletedAtUtc,
    DateTimeOffset CreatedAtUtc,
    long Version);

public sealed record ApproveWorkTaskRequest(
    Guid OperationId,
    bool CreateAccrualDirectly);
