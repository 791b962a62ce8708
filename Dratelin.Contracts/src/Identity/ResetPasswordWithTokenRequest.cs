/*
 * Request record pairing a reset token with the new password to set.
 */
namespace Dratelin.Contracts.Identity;

public sealed record ResetPasswordWithTokenRequest(
    string Token,
    string NewPassword);
