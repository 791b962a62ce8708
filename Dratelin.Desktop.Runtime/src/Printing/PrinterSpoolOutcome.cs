namespace Dratelin.Desktop.Runtime.Printing;

/// <summary>
/// Result of submitting a job to the print spooler, with an Arabic error message and Win32 error code.
/// </summary>
public sealed record PrinterSpoolOutcome(
    bool Succeeded,
    int JobId,
    string ErrorMessageAr,
    int Win32ErrorCode = 0);
