/*
 * Turns raw user input into forms that compare consistently: search text, a digits-only phone key,
 * a masked phone for display, and a WhatsApp draft link. It also decides whether an export may
 * proceed. Every method is a static function with no shared state. The search, phone-key and link
 * methods each pass their input through BarcodeAndNumeralNormalizer.NormalizeDigits first, then
 * filter or fold the characters themselves.
 */
using System.Text;
using System.Text.Unicode;

namespace Dratelin.Rules;

/// <summary>
/// مطابقة عربية/أرقام عربية للبحث، مفاتيح هاتف موحّدة، تمويه PII،
/// قرار تصدير، ورابط واتساب مسودة — بلا مسارات HTTP ولا EF.
/// </summary>
public static class ReportingAndSearchRules
{
    /// <summary>
    /// يطبّع نص البحث: أرقام عربية/فارسي→لاتيني، توحيد ألف مقصورة، يحذف التشكيل والتطويل الشائع، lowercase للحروف اللاتينية.
    /// </summary>
    public static string NormalizeSearchQuery(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        string digitsNormalized = BarcodeAndNumeralNormalizer.NormalizeDigits(input.Trim());
        StringBuilder builder = new(digitsNormalized.Length);
        foreach (char ch in digitsNormalized)
        {
            // Characters from U+064B through U+065F and the tatweel are dropped, so a word typed
            // with diacritics or elongation matches the same word without them.
            if (ch is (>= '\u064B' and <= '\u065F') or 'ـ')
            {
                continue;
            }

            switch (ch)
            {
                // The alef forms fold to a bare alef. Teh marbuta becomes heh, alef maqsura and
                // yeh-with-hamza become yeh, and waw-with-hamza becomes waw, so spelling variants
                // compare equal.
                case 'آ':
                case 'أ':
                case 'إ':
                case 'ٱ':
                    builder.Append('ا');
                    break;
                case 'ة':
                    builder.Append('ه');
                    break;
                case 'ى':
                    builder.Append('ي');
                    break;
                case 'ؤ':
                    builder.Append('و');
                    break;
                case 'ئ':
                    builder.Append('ي');
                    break;
                default:
                    // Invariant lowercasing makes Latin letters case-insensitive, for example
                    // "ABC" becomes "abc". Characters with no lowercase form stay unchanged.
                    builder.Append(char.ToLowerInvariant(ch));
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// مفتاح تطابق الهاتف داخل DB: أرقام إنجليزية فقط + إزالة بادئة دولية شائعة وأصفار بادئة للمحلي.
    /// </summary>
    public static string NormalizePhoneSearchDigits(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return string.Empty;
        }

        string aligned = BarcodeAndNumeralNormalizer.NormalizeDigits(phone);
        StringBuilder builder = new(aligned.Length);
        foreach (char ch in aligned)
        {
            if (char.IsAsciiDigit(ch))
            {
                builder.Append(ch);
            }
        }

        string digits = builder.ToString();
        // The "00" prefix is removed before any remaining leading zeros. Because the digit filter
        // drops '+', "00201001234567" and "+201001234567" both give "201001234567", while
        // "01001234567" gives "1001234567".
        if (digits.StartsWith("00", StringComparison.Ordinal))
        {
            digits = digits[2..];
        }

        if (digits.StartsWith('0'))
        {
            digits = digits.TrimStart('0');
        }

        return digits;
    }

    /// <summary>تمويه عام للهاتف في LogEntry و JSON التشخيصي (ليس E.164 قانوني).</summary>
    public static string MaskPhoneNumber(string? rawPhone)
    {
        if (string.IsNullOrWhiteSpace(rawPhone))
        {
            return string.Empty;
        }

        string trimmed = rawPhone.Trim();
        // Up to 4 characters are fully starred, so "1234" becomes "****". From 5 to 8 characters
        // the first 2 and last 2 are kept, so "12345678" becomes "12****78". Longer input keeps
        // the first 3 and last 4, so "01001234567" becomes "010****4567".
        if (trimmed.Length <= 4)
        {
            return new string('*', trimmed.Length);
        }

        if (trimmed.Length <= 8)
        {
            return string.Concat(trimmed.AsSpan(0, 2), new string('*', trimmed.Length - 4), trimmed.AsSpan(trimmed.Length - 2));
        }

        return string.Concat(trimmed.AsSpan(0, 3), new string('*', trimmed.Length - 7), trimmed.AsSpan(trimmed.Length - 4));
    }

    public static ExportEligibilityOutcome EvaluateExportEligibility(
        bool isSecuritySuspended,
        DateTimeOffset? commercialExpiredAtUtc,
        DateTimeOffset nowUtc,
        bool isOwner,
        bool hasActiveExportPermission,
        bool hasPostExpiryExportPermission)
    {
        // A security suspension is checked first and blocks export whatever the owner or
        // permission flags say.
        if (isSecuritySuspended)
        {
            return ExportEligibilityOutcome.ForbiddenSecuritySuspended;
        }

        // Expiry takes effect at the expiry instant itself. From then until exactly 30 days later
        // (the check is a strict greater-than), only the owner or a holder of the post-expiry
        // permission may export, and the active export permission is ignored.
        if (commercialExpiredAtUtc is { } expired && nowUtc >= expired)
        {
            DateTimeOffset hardFloor = expired.AddDays(30);
            if (nowUtc > hardFloor)
            {
                return ExportEligibilityOutcome.ForbiddenPostExpiryGracePeriodElapsed;
            }

            if (isOwner || hasPostExpiryExportPermission)
            {
                return ExportEligibilityOutcome.Allowed;
            }

            return ExportEligibilityOutcome.ForbiddenCommercialExpiredRequiresOwner;
        }

        // With no expiry reached, only the active export permission counts; isOwner is not
        // consulted here.
        if (!hasActiveExportPermission)
        {
            return ExportEligibilityOutcome.ForbiddenMissingPermission;
        }

        return ExportEligibilityOutcome.Allowed;
    }

    /// <summary>
    /// رابط واتساب draft-only: بدون بوت ولا OAuth — UI يفتح Launcher فقط.
    /// </summary>
    public static string BuildWhatsAppDraftUrl(string countryCallingDigits, string rawPhone, string draftMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawPhone);

        string digitsOnly = BarcodeAndNumeralNormalizer.NormalizeDigits(rawPhone);
        StringBuilder builder = new(digitsOnly.Length);
        foreach (char ch in digitsOnly)
        {
            if (char.IsAsciiDigit(ch))
            {
                builder.Append(ch);
            }
        }

        string local = builder.ToString();
        if (local.StartsWith("00", StringComparison.Ordinal))
        {
            local = local[2..];
        }

        // An empty country code defaults to "20", and a leading '+' is stripped.
        string cc = string.IsNullOrWhiteSpace(countryCallingDigits)
            ? "20"
            : countryCallingDigits.Trim().TrimStart('+');

        string normalizedE164Digits;
        // Digits that already start with the country code are used as they are. Otherwise leading
        // zeros are dropped and the code is prepended: with "20", "01001234567" becomes
        // "201001234567".
        if (local.StartsWith(cc, StringComparison.Ordinal))
        {
            normalizedE164Digits = local;
        }
        else
        {
            if (local.StartsWith('0'))
            {
                local = local.TrimStart('0');
            }

            normalizedE164Digits = cc + local;
        }

        // A null message produces an empty text parameter. Spaces and Arabic letters are
        // percent-encoded.
        string escaped = Uri.EscapeDataString(draftMessage ?? string.Empty);
        return "https://wa.me/" + normalizedE164Digits + "?text=" + escaped;
    }
}
