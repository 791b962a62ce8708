/*
 * Immutable positional record carrying one completed work task with its source document, employee,
 * net fees and an auto-approve flag.
 */
namespace Dratelin.Contracts.Commissions;

public sealed record RecordWorkTaskRequest(
    Guid OperationId,
    string SourceTypeCode,
    Guid SourceId,
    Guid? SourceLineId,
    string SourceNumber,
    Guid EmployeeId,
    string TaskCode,
    string TaskTitleAr,
    long NetLaborFeeMinor,
    long NetPartsPriceMinor,
    DateTimeOffset CompletedAtUtc,
    bool AutoApproveTaskAndAccrue);
