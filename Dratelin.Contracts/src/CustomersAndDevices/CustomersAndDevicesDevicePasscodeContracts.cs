/*
 * Request and response records for setting, purging and revealing a device's passcode.
 */
namespace Dratelin.Contracts.CustomersAndDevices;

public sealed record SetDevicePasscodeRequest(
    Guid OperationId,
    long ExpectedVersion,
    string PasscodeMode,
    string? PlaintextPasscode,
    string? ReasonAr = null);

public sealed record PurgeDevicePasscodeRequest(
    Guid OperationId,
    long ExpectedVersion,
    string TerminalLifecycleStatus,
    string? ReasonAr = null);

/// <summary>
/// DecryptedPasscode may be null, and HasStoredPasscode separately reports whether any passcode is
/// stored.
/// </summary>
public sealed record DevicePasscodeRevealContract(
    Guid DeviceId,
    string PasscodeMode,
    bool HasStoredPasscode,
    string? DecryptedPasscode,
    DateTimeOffset RevealedAtUtc);
