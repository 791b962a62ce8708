namespace Dratelin.Contracts.Hr;

/// <summary>Request to record an attendance check-in or check-out event.</summary>
public sealed record RecordAttendanceRequest(
    Guid BranchId,
    Guid EmployeeId,
    string EventType,
    DateTimeOffset EventTimestampUtc,
    string ShiftCode,
    int WorkHoursMinutes,
    int DelayMinutes,
    string PeriodYearMonth,
    string? NotesAr);
