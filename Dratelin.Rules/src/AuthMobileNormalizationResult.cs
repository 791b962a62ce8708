namespace Dratelin.Rules;

/// <summary>
/// Result of strict E.164 normalization for customer OTP flows.
/// </summary>
public sealed record AuthMobileNormalizationResult(
    bool IsValid,
    string CountryCode,
    string DialCode,
    string PhoneE164,
    string NationalDisplay,
    string DigitsWithoutPlus,
    string? ValidationErrorAr);
