namespace Dratelin.Contracts.Identity;

/// <summary>
/// Platform admin MFA verification request.
/// </summary>
public sealed record PlatformAdminMfaVerifyRequest(string Code);
