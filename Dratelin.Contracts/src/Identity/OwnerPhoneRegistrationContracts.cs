/*
 * Immutable records for phone-based owner registration, one-time-code verification and resend,
 * holding data only with no logic; the ChallengeToken in the register response is the same field
 * the verify and resend requests carry.
 */
namespace Dratelin.Contracts.Identity;

/// <summary>
/// Tenant and branch preferences default to null, so callers may omit them.
/// </summary>
public sealed record VerifyPhoneOtpLoginRequest(
    string ChallengeToken,
    string OtpCode,
    Guid? PreferredTenantId = null,
    Guid? PreferredBranchId = null);

public sealed record ResendPhoneOtpRequest(
    string ChallengeToken,
    string Channel = "sms");

/// <summary>
/// Channel and both accepted version strings have defaults, but AcceptLegalConsent has none and
/// must always be supplied.
/// </summary>
public sealed record OwnerPhoneRegisterRequest(
    string DisplayName,
    string BusinessDisplayName,
    string PhoneNumber,
    string CountryCode,
    bool AcceptLegalConsent,
    string Channel = "sms",
    string AcceptedTermsVersion = "2026.1",
    string AcceptedPrivacyVersion = "2026.1");

/// <summary>
/// Expiry and resend cooldown are whole seconds.
/// </summary>
public sealed record OwnerPhoneRegisterResponse(
    Guid UserId,
    string ResumptionKey,
    string ChallengeToken,
    string MaskedPhone,
    string CountryCode,
    string Channel,
    int ExpiresInSeconds,
    int ResendCooldownSeconds,
    bool WhatsAppFallbackAvailable);

public sealed record VerifyOwnerPhoneOtpRequest(
    string ChallengeToken,
    string OtpCode);
