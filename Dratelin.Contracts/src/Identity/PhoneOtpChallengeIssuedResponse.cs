/*
 * Immutable reply describing an issued phone challenge: its token, masked number, channel, and
 * expiry and resend wait in seconds.
 */
namespace Dratelin.Contracts.Identity;

public sealed record PhoneOtpChallengeIssuedResponse(
    string ChallengeToken,
    string MaskedPhone,
    string CountryCode,
    string Channel,
    int ExpiresInSeconds,
    int ResendCooldownSeconds,
    bool WhatsAppFallbackAvailable,
    string MessageAr);
