/*
 * Request and response records for creating the first platform administrator with a bootstrap
 * token, and for asking to recover an account by email.
 */
namespace Dratelin.Contracts.Identity;

/// <summary>
/// PhoneNumber and CountryCode default to null, so callers may leave them out.
/// </summary>
public sealed record PlatformBootstrapAdminRequest(
    string BootstrapToken,
    string Email,
    string DisplayName,
    string Password,
    string? PhoneNumber = null,
    string? CountryCode = null);

public sealed record PlatformBootstrapAdminResponseContract(
    Guid UserId,
    string Email,
    string TotpManualKey,
    string OtpAuthSetupText,
    IReadOnlyList<string> RecoveryCodes);

public sealed record AccountRecoveryRequestContract(string Email);

public sealed record AccountRecoveryGenericResponseContract(string MessageAr);
