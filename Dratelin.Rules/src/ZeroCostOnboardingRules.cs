using System.Security.Cryptography;

namespace Dratelin.Rules;

/// <summary>
/// Zero-cost staff activation primitives: short invite tokens, short human passcodes, and
/// QR rendering via the existing minimal ISO QR encoder.
/// </summary>
public static class ZeroCostOnboardingRules
{
    /// <summary>
    /// 32 symbols without I, O, 0 and 1, avoiding look-alike characters; GetInt32 over 32 keeps
    /// each pick uniform.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Official production landing host for activation, payroll handoff, and invite tokens.
    /// All shareable links MUST be built against this base.
    /// </summary>
    public const string OfficialPublicBaseUrl = "https://dratelin.cloud";

    /// <summary>Generates a fixed eight-character uppercase passcode (XXXX-XXXX) for offline/manual delivery.</summary>
    public static string GenerateOneTimeTemporaryPasscode()
    {
        Span<char> buffer = stackalloc char[8];
        for (var index = 0; index < buffer.Length; index++)
        {
            buffer[index] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        // Eight picks give 32^8, about 1.1 trillion, possible passcodes.
        return new string(buffer[..4]) + "-" + new string(buffer[4..]);
    }

    /// <summary>
    /// Normalizes a passcode: strips separators/whitespace and uppercases.
    /// </summary>
    public static string NormalizeTemporaryPasscode(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(candidate.Trim());
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Hyphens and spaces are dropped; letters are uppercased invariantly so entry in
            // lowercase still matches.
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpper(character, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>Returns the canonical XXXX-XXXX display form for a normalized eight-character passcode.</summary>
    public static string FormatTemporaryPasscodeCanonical(string? candidate)
    {
        var normalized = NormalizeTemporaryPasscode(candidate);
        // Input not normalizing to exactly eight characters is returned unhyphenated.
        return normalized.Length != 8 ? normalized : normalized[..4] + "-" + normalized[4..];
    }

    /// <summary>Opaque URL-safe invite token, 17 characters long, prefixed <c>rc_</c>.</summary>
    public static string GenerateShortInviteToken()
    {
        Span<char> buffer = stackalloc char[14];
        for (var index = 0; index < buffer.Length; index++)
        {
            buffer[index] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        // 14 random symbols, lowercased, after the three-character prefix, giving 17 characters;
        // lowercasing keeps the tokens distinct because the alphabet has no two letters differing
        // only in case.
        return "rc_" + new string(buffer).ToLowerInvariant();
    }

    /// <summary>
    /// Builds the shareable activation URL against the fixed official production domain.
    /// Only the invite token is embedded.
    /// </summary>
    public static string BuildActivationUrl(string rawInviteToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawInviteToken);
        // The token is escaped so any character is safe in the path segment.
        return $"{OfficialPublicBaseUrl}/invite/{Uri.EscapeDataString(rawInviteToken.Trim())}";
    }

    /// <summary>Arabic short invite message suitable for WhatsApp / SMS delivery.</summary>
    public static string BuildDirectShareMessageAr(
        string organizationNameAr,
        string fullName,
        string roleDisplayNameAr,
        string branchNameAr,
        string phoneE164,
        string activationUrl,
        string temporaryPasscode)
    {
        var orgLine = string.IsNullOrWhiteSpace(organizationNameAr) ? "منصة نخلة للأعمال" : organizationNameAr.Trim();
        // The branch line is omitted entirely when no branch is given.
        var branchLine = string.IsNullOrWhiteSpace(branchNameAr) ? string.Empty : $"\nالفرع: {branchNameAr.Trim()}";
        return
            $"مرحباً أ. {fullName.Trim()}،\n" +
            $"تم إنشاء حساب دخولك في {orgLine} بصلاحية ({roleDisplayNameAr}).{branchLine}\n\n" +
            $"بيانات الدخول والتفعيل:\n" +
            $"- رقم الجوال المسجل: {phoneE164}\n" +
            $"- رابط التفعيل المباشر: {activationUrl}\n" +
            $"- رمز الدخول المؤقت (لمرة واحدة): {temporaryPasscode}\n\n" +
            $"يرجى فتح رابط التفعيل أو تسجيل الدخول برقم جوالك وتعيين كلمة المرور الدائمة فور أول دخول عبر {OfficialPublicBaseUrl}.";
    }

    /// <summary>Emits a wa.me deep link with the message pre-filled, addressed to the phone digits when given.</summary>
    public static string BuildWhatsAppDeepLink(string? phoneE164, string messageAr)
    {
        // Only digits are kept, so a leading plus and spaces drop out; with none left the link
        // opens without a recipient.
        var digits = new string((phoneE164 ?? string.Empty).Where(char.IsDigit).ToArray());
        var escaped = Uri.EscapeDataString(messageAr ?? string.Empty);
        return string.IsNullOrEmpty(digits) ? $"https://wa.me/?text={escaped}" : $"https://wa.me/{digits}?text={escaped}";
    }

    /// <summary>Renders a PNG QR with the built-in encoder and returns an embeddable data URL.</summary>
    public static string RenderQrPngDataUrl(string payload, int pixelsPerModule = 6, int quietZoneModules = 4)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        var png = QrCodeMatrixEncoder.RenderPng1BitSharp(payload.Trim(), pixelsPerModule, quietZoneModules);
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }
}
