/*
 * Records for two-step MFA enrollment: setup returns a protected token, the confirm request sends
 * it back with a code, and completion yields a session plus recovery codes.
 */
namespace Dratelin.Contracts.Identity;

public sealed record PlatformMfaEnrollmentSetupResponseContract(
    Guid UserId,
    string Email,
    string DisplayName,
    string TotpManualKey,
    string OtpAuthSetupText,
    string ProtectedSetupToken);

public sealed record PlatformMfaEnrollConfirmRequest(string ProtectedSetupToken, string Code);

public sealed record PlatformMfaEnrollmentCompletedResponseContract(
    PlatformAdminLoginResponseContract Session,
    IReadOnlyList<string> RecoveryCodes);
