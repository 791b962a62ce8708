/*
 * Request record holding a password and an optional MFA code that defaults to null.
 */
namespace Dratelin.Contracts.Identity;

public sealed record ReauthenticateSessionRequest(
    string Password,
    string? MfaCode = null);
