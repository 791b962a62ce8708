using System;

namespace Dratelin.Contracts.Identity;

/// <summary>
/// Platform admin login response contract.
/// The Platform API returns this after verifying credentials.
/// </summary>
public sealed record PlatformAdminLoginResponseContract(
    Guid SessionId,
    Guid UserId,
    string DisplayName,
    bool RequiresMfa,
    bool IsMfaVerified,
    string CsrfToken,
    DateTimeOffset ExpiresAtUtc,
    bool RequiresMfaEnrollment = false);
