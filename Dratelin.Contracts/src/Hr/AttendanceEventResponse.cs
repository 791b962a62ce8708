namespace Dratelin.Contracts.Hr;

/// <summary>
/// Read-model of AttendanceEvent for API responses.
/// </summary>
public sealed record AttendanceEventResponse(
    Guid Id,
    Guid TenantId,
    Guid BranchId,
    Guid EmployeeId,
    string EventType,
    DateTimeOffset EventTimestampUtc,
    string ShiftCode,
    int WorkHoursMinutes,
    int DelayMinutes,
    string Status,
    Guid? OriginalAttendanceEventId,
    string CorrectionReasonAr,
    string PeriodYearMonth,
    string NotesAr,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ApprovedAtUtc);
