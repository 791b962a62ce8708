namespace Dratelin.Contracts.Hr;

/// <summary>Request to correct an existing attendance record.</summary>
public sealed record CorrectAttendanceRequest(
    int NewWorkHoursMinutes,
    int NewDelayMinutes,
    string CorrectionReasonAr);
