/*
 * Normalizes and validates customer-entered values: OTP mobile numbers for the two supported
 * countries, general phone numbers checked against length profiles, Arabic names for search,
 * device identifiers and IMEIs. It also flags device-unlock secrets in attribute keys, labels and
 * free text, and makes CSV cells inert as spreadsheet formulas. Every text entry point first
 * removes Unicode Format characters with StripInvisibleFormatChars and then, except CSV
 * formatting, passes the value through the unshown BarcodeAndNumeralNormalizer. After that, only
 * ASCII '0'-'9' count as digits. The OTP path and the profile path share the same separator set,
 * leading-'+' rule and Egypt default, but they handle country codes differently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dratelin.Rules;

public static partial class CustomerAndDeviceNormalizationRules
{
    /// <summary>
    /// Egypt is also the fallback for an unknown auth country and for a blank phone-profile code.
    /// </summary>
    public const string CountryEgypt = "EG";
    public const string CountrySaudiArabia = "SA";

    #region Supported Countries

    /// <summary>
    /// Case-insensitive, so "eg" and "Sa" resolve. Only these two entries exist, so every resolved
    /// auth country is EG or SA.
    /// </summary>
    private static readonly Dictionary<string, AuthMobileCountrySpec> SupportedAuthCountries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["EG"] = new("EG", "+20", "20", "مصر", "010 1234 5678", "EGP", 2, "Africa/Cairo", 0m),
            ["SA"] = new("SA", "+966", "966", "السعودية", "05 1234 5678", "SAR", 2, "Asia/Riyadh", 15m)
        };

    /// <summary>
    /// Same spec instances as the dictionary, in fixed order EG then SA.
    /// </summary>
    public static IReadOnlyList<AuthMobileCountrySpec> AuthMobileCountries { get; } =
        [SupportedAuthCountries["EG"], SupportedAuthCountries["SA"]];

    #endregion Supported Countries

    #region Auth Mobile (E.164)

    /// <summary>
    /// The code is trimmed and matched case-insensitively; null, blank or unsupported codes fall
    /// back to Egypt, e.g. "sa " gives SA and "AE" gives EG.
    /// </summary>
    public static AuthMobileCountrySpec ResolveAuthMobileCountry(string? countryCode)
    {
        if (!string.IsNullOrWhiteSpace(countryCode) &&
            SupportedAuthCountries.TryGetValue(countryCode.Trim(), out var spec))
        {
            return spec;
        }

        return SupportedAuthCountries[CountryEgypt];
    }

    /// <summary>
    /// Strips separators, reads an optional '+' or "00" prefix, picks the country from that prefix
    /// or the selection, then delegates to the country validator, which builds the E.164 and
    /// national forms.
    /// </summary>
    public static AuthMobileNormalizationResult NormalizeAndValidateAuthMobileE164(string? rawInput, string? selectedCountryCode)
    {
        var defaultCountry = ResolveAuthMobileCountry(selectedCountryCode);
        // Format characters are removed before trimming, so a value made only of them counts as
        // empty.
        var input = StripInvisibleFormatChars(rawInput)?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(input))
        {
            return InvalidAuthMobile(defaultCountry, "يرجى إدخال رقم الجوال لإرسال رمز التحقق.");
        }

        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(input);

        var hasIntlPrefix = false;
        var digitsBuilder = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            var isDecorativeSeparator = char.GetUnicodeCategory(ch) == UnicodeCategory.Format ||
                                        char.IsWhiteSpace(ch) ||
                                        ch == '(' ||
                                        ch == ')' ||
                                        ch == '-' ||
                                        ch == '.' ||
                                        ch == '/' ||
                                        ch == '\u0640';

            if (isDecorativeSeparator)
            {
                continue;
            }

            // Mid-stream '+' (accidental paste) is not an international prefix; leading + still accepted.
            if (ch == '+' && digitsBuilder.Length == 0 && !hasIntlPrefix)
            {
                hasIntlPrefix = true;
                continue;
            }

            // Only ASCII digits are accepted here.
            if (ch >= '0' && ch <= '9')
            {
                digitsBuilder.Append(ch);
                continue;
            }

            // Any other character stops validation, including a '+' after digits or a second
            // leading '+'.
            return InvalidAuthMobile(defaultCountry, "رقم الجوال يجب أن يحتوي على أرقام فقط دون حروف أو رموز.");
        }

        var digits = digitsBuilder.ToString();

        // Input such as "+" or "( - )" leaves no digits.
        if (string.IsNullOrEmpty(digits))
        {
            return InvalidAuthMobile(defaultCountry, "يرجى إدخال رقم الجوال بصيغة صحيحة.");
        }

        // International format without '+' may be written with a leading 00.
        if (!hasIntlPrefix && digits.StartsWith("00", StringComparison.Ordinal))
        {
            // "00966512345678" becomes "966512345678" and is then treated as if '+' was typed. A
            // '+' followed by "00" is not stripped and fails as an unsupported code below.
            digits = digits[2..];
            hasIntlPrefix = true;
        }

        var resolvedCountry = defaultCountry;

        if (hasIntlPrefix)
        {
            // With a prefix, the dial code overrides the selected country; any code other than 966
            // or 20 is rejected, reported under the selected country.
            if (digits.StartsWith("966", StringComparison.Ordinal))
                resolvedCountry = SupportedAuthCountries[CountrySaudiArabia];
            else if (digits.StartsWith("20", StringComparison.Ordinal))
                resolvedCountry = SupportedAuthCountries[CountryEgypt];
            else
                return InvalidAuthMobile(defaultCountry, "مفتاح الدولة غير مدعوم حالياً. يرجى اختيار مصر (+20) أو السعودية (+966).");
        }
        else
        {
            // Heuristic for pasted numbers with a full country code but without "+".
            if (digits.Length >= 12 && digits.StartsWith("9665", StringComparison.Ordinal))
                resolvedCountry = SupportedAuthCountries[CountrySaudiArabia];
            else if (digits.Length >= 12 && digits.StartsWith("201", StringComparison.Ordinal))
                resolvedCountry = SupportedAuthCountries[CountryEgypt];
        }

        // Any country other than SA goes to the Egyptian validator.
        if (!string.Equals(resolvedCountry.CountryCode, CountrySaudiArabia, StringComparison.Ordinal))
        {
            return ValidateEgyptianMobileDigits(digits, hasIntlPrefix, resolvedCountry);
        }

        return ValidateSaudiMobileDigits(digits, hasIntlPrefix, resolvedCountry);
    }

    /// <summary>
    /// Keeps the first 5 and last 3 characters and replaces the rest with '*'. Values of 8
    /// characters or fewer are returned trimmed but unmasked.
    /// </summary>
    public static string MaskPhoneE164ForDisplay(string? phoneE164)
    {
        if (string.IsNullOrWhiteSpace(phoneE164))
        {
            return string.Empty;
        }

        var value = phoneE164.Trim();
        if (value.Length <= 7)
        {
            return value;
        }

        // Both branches give 5, so the prefix length does not depend on the dial code.
        var visiblePrefixLength = value.StartsWith("+966", StringComparison.Ordinal) ? 5 : 5;
        var visibleSuffixLength = 3;

        if (value.Length <= visiblePrefixLength + visibleSuffixLength)
        {
            return value;
        }

        // "+201012345678" (13 chars) gives "+2010" + 5 stars + "678".
        return $"{value[..visiblePrefixLength]}{new string('*', value.Length - visiblePrefixLength - visibleSuffixLength)}{value[^visibleSuffixLength..]}";
    }

    /// <summary>
    /// Accepts "+20 10…", "2010…" or "02010…" without '+' (12 or 13 digits), "010…" or "10…", and
    /// reduces each to a 10-digit core starting with 1.
    /// </summary>
    private static AuthMobileNormalizationResult ValidateEgyptianMobileDigits(string digits, bool hasIntlPrefix, AuthMobileCountrySpec spec)
    {
        var core = digits;

        if (hasIntlPrefix && core.StartsWith("20", StringComparison.Ordinal))
        {
            core = core[2..];
        }
        else if (!hasIntlPrefix && core.Length is 12 or 13 && core.StartsWith("20", StringComparison.Ordinal))
        {
            core = core[2..];
        }

        // Drops the national trunk '0', which may also follow a country code.
        if (core.StartsWith('0'))
        {
            core = core[1..];
        }

        // Length is checked first, so core[1] is read only when 10 characters exist. E.g.
        // "01012345678" gives core "1012345678": valid, E.164 "+201012345678", display
        // "01012345678".
        var isValidEgyptian =
            core.Length == 10 &&
            core[0] == '1' &&
            core[1] is '0' or '1' or '2' or '5';

        if (!isValidEgyptian)
        {
            return InvalidAuthMobile(spec, "يرجى إدخال رقم موبايل مصري صحيح مكوّن من 11 رقماً ويبدأ بـ 010 أو 011 أو 012 أو 015.");
        }

        var e164Digits = "20" + core;
        return new AuthMobileNormalizationResult(
            IsValid: true,
            CountryCode: CountryEgypt,
            DialCode: "+20",
            PhoneE164: "+" + e164Digits,
            NationalDisplay: "0" + core,
            DigitsWithoutPlus: e164Digits,
            ValidationErrorAr: null);
    }

    /// <summary>
    /// Same steps as the Egyptian validator with 966 and a 9-digit core starting with 5:
    /// "0512345678" and "+966 0512345678" both give "+966512345678".
    /// </summary>
    private static AuthMobileNormalizationResult ValidateSaudiMobileDigits(string digits, bool hasIntlPrefix, AuthMobileCountrySpec spec)
    {
        var core = digits;

        if (hasIntlPrefix && core.StartsWith("966", StringComparison.Ordinal))
        {
            core = core[3..];
        }
        else if (!hasIntlPrefix && core.Length is 12 or 13 && core.StartsWith("966", StringComparison.Ordinal))
        {
            core = core[3..];
        }

        if (core.StartsWith('0'))
        {
            core = core[1..];
        }

        if (core.Length != 9 || core[0] != '5')
        {
            return InvalidAuthMobile(spec, "يرجى إدخال رقم جوال سعودي صحيح مكوّن من 10 أرقام ويبدأ بـ 05 (أو 9 أرقام يبدأ بـ 5).");
        }

        var e164Digits = "966" + core;
        return new AuthMobileNormalizationResult(
            IsValid: true,
            CountryCode: CountrySaudiArabia,
            DialCode: "+966",
            PhoneE164: "+" + e164Digits,
            NationalDisplay: "0" + core,
            DigitsWithoutPlus: e164Digits,
            ValidationErrorAr: null);
    }

    /// <summary>
    /// Keeps the spec's country and dial code; the number fields are empty strings, not null.
    /// </summary>
    private static AuthMobileNormalizationResult InvalidAuthMobile(AuthMobileCountrySpec spec, string errorAr) =>
        new(
            IsValid: false,
            CountryCode: spec.CountryCode,
            DialCode: spec.DialCode,
            PhoneE164: string.Empty,
            NationalDisplay: string.Empty,
            DigitsWithoutPlus: string.Empty,
            ValidationErrorAr: errorAr);

    #endregion Auth Mobile (E.164)

    #region Phone Profiles

    /// <summary>
    /// Each profile holds a code, calling-code digits, trunk prefix and min/max digit counts.
    /// Lengths apply to the national form after country-code removal, e.g. "EG-MOBILE-11" requires
    /// exactly 11 digits.
    /// </summary>
    private static readonly Dictionary<string, PhoneValidationProfileSpec> BuiltInPhoneProfiles =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["EG"] = new("EG", "20", "0", 9, 11),
            ["EG-MOBILE-11"] = new("EG-MOBILE-11", "20", "0", 11, 11),
            ["SA"] = new("SA", "966", "0", 9, 10),
            ["SA-MOBILE-10"] = new("SA-MOBILE-10", "966", "0", 10, 10),
            ["AE"] = new("AE", "971", "0", 9, 10),
            ["JO"] = new("JO", "962", "0", 9, 10),
            ["KW"] = new("KW", "965", "", 8, 8),
            ["GENERIC"] = new("GENERIC", "", "0", 7, 15)
        };

    /// <summary>
    /// Lookup order: custom profiles, built-ins, then the built-in for the part before the first
    /// dash, then a 7–15 digit profile with no calling code.
    /// </summary>
    public static PhoneValidationProfileSpec ResolvePhoneProfile(
        string? profileCode,
        IReadOnlyDictionary<string, PhoneValidationProfileSpec>? customProfiles = null)
    {
        // Upper-cased before lookup, so custom profile keys must be upper-case unless their
        // dictionary ignores case.
        var normalizedCode = string.IsNullOrWhiteSpace(profileCode) ? CountryEgypt : profileCode.Trim().ToUpperInvariant();

        // Custom profiles win, so they can replace a built-in code.
        if (customProfiles is not null && customProfiles.TryGetValue(normalizedCode, out var customProfile)) return customProfile;

        if (BuiltInPhoneProfiles.TryGetValue(normalizedCode, out var builtIn)) return builtIn;

        var dashIndex = normalizedCode.IndexOf('-', StringComparison.Ordinal);
        if (dashIndex > 0)
        {
            var fallbackCode = normalizedCode[..dashIndex];
            if (BuiltInPhoneProfiles.TryGetValue(fallbackCode, out var fallback))
            {
                // "SA-LANDLINE" reuses the SA rules but reports the requested code. A leading dash
                // gives index 0 and skips this step.
                return fallback with { ProfileCode = normalizedCode };
            }
        }

        // Same limits as GENERIC, carrying the unknown code.
        return new PhoneValidationProfileSpec(normalizedCode, string.Empty, "0", 7, 15);
    }

    /// <summary>
    /// Validates the length against the profile after NormalizePhoneDigitsInternal has converted
    /// international forms to the national form.
    /// </summary>
    public static PhoneNormalizationResult NormalizeAndValidatePhone(
        string? rawInput,
        PhoneValidationProfileSpec profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var trimmed = StripInvisibleFormatChars(rawInput)?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return new PhoneNormalizationResult(false, string.Empty, string.Empty, "يرجى إدخال رقم هاتف صالح أو تحديد وسيلة تواصل بديلة.");
        }

        var normalized = NormalizePhoneDigitsInternal(trimmed, profile, allowShortPartial: false, out var hadInvalidLetters);

        // Unlike the OTP path, disallowed characters are collected during the scan and reported
        // here together. An input that is only a country code, such as "+20", also ends here with
        // empty digits.
        if (hadInvalidLetters || string.IsNullOrEmpty(normalized))
        {
            return new PhoneNormalizationResult(false, trimmed, string.Empty, "رقم الهاتف يحتوي على رموز أو حروف غير مسموح بها.");
        }

        // Example with the EG profile (9–11): "+20 10 1234 5678" normalizes to "01012345678" (11)
        // and passes.
        if (normalized.Length < profile.MinDigits || normalized.Length > profile.MaxDigits)
        {
            return new PhoneNormalizationResult(
                false,
                trimmed,
                normalized,
                $"طول رقم الهاتف غير متوافق مع ملف التحقق المعتمد ({profile.MinDigits} إلى {profile.MaxDigits} أرقام).");
        }

        return new PhoneNormalizationResult(true, trimmed, normalized, null);
    }

    /// <summary>
    /// For search: disallowed characters are dropped silently, no length check is made, and partial
    /// numbers keep a leading country code unless written with '+' or "00".
    /// </summary>
    public static string NormalizePhoneQueryToken(string? rawQuery, PhoneValidationProfileSpec profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (string.IsNullOrWhiteSpace(rawQuery)) return string.Empty;

        return NormalizePhoneDigitsInternal(rawQuery, profile, allowShortPartial: true, out _);
    }

    /// <summary>
    /// Returns the digits in national form when the input carries the profile's calling code.
    /// hadInvalidLetters reports dropped characters without stopping the scan.
    /// </summary>
    private static string NormalizePhoneDigitsInternal(
        string rawInput,
        PhoneValidationProfileSpec profile,
        bool allowShortPartial,
        out bool hadInvalidLetters)
    {
        hadInvalidLetters = false;

        var normalizedDigitsSource = BarcodeAndNumeralNormalizer.NormalizeDigits(rawInput);
        var sb = new StringBuilder(normalizedDigitsSource.Length);
        var hasIntlPrefix = false;

        foreach (var ch in normalizedDigitsSource)
        {
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.Format ||
                char.IsWhiteSpace(ch) ||
                ch == '-' ||
                ch == '.' ||
                ch == '(' ||
                ch == ')' ||
                ch == '/' ||
                ch == '\u0640')
            {
                continue;
            }

            // Only a '+' before any digit marks an international prefix; a later '+' is flagged as
            // invalid.
            if (ch == '+' && sb.Length == 0 && !hasIntlPrefix)
            {
                hasIntlPrefix = true;
                continue;
            }

            if (ch >= '0' && ch <= '9')
            {
                sb.Append(ch);
                continue;
            }

            // Flagged and dropped; scanning continues.
            hadInvalidLetters = true;
        }

        var digits = sb.ToString();
        if (string.IsNullOrEmpty(digits)) return string.Empty;

        // Profiles without calling digits (GENERIC, unknown codes) keep digits as typed.
        if (!string.IsNullOrEmpty(profile.CountryCallingDigits))
        {
            var country = profile.CountryCallingDigits;
            var intlWithDoubleZero = "00" + country;

            if (hasIntlPrefix && digits.StartsWith(country, StringComparison.Ordinal))
            {
                // "+201012345678" with EG gives "1012345678" and then "01012345678".
                digits = RestoreNationalTrunkPrefix(digits[country.Length..], profile.NationalTrunkPrefix);
            }
            else if (!hasIntlPrefix && digits.StartsWith(intlWithDoubleZero, StringComparison.Ordinal))
            {
                digits = RestoreNationalTrunkPrefix(digits[intlWithDoubleZero.Length..], profile.NationalTrunkPrefix);
            }
            else if (!allowShortPartial && !hasIntlPrefix &&
                     digits.Length > profile.MaxDigits &&
                     digits.StartsWith(country, StringComparison.Ordinal))
            {
                digits = RestoreNationalTrunkPrefix(digits[country.Length..], profile.NationalTrunkPrefix);
            }
        }

        return digits;
    }

    /// <summary>
    /// Adds the trunk prefix unless it is empty (KW) or already present, so "+20 010…" does not
    /// become "0010…".
    /// </summary>
    private static string RestoreNationalTrunkPrefix(string restDigits, string trunkPrefix)
    {
        if (string.IsNullOrEmpty(restDigits)) return string.Empty;
        if (string.IsNullOrEmpty(trunkPrefix) || restDigits.StartsWith(trunkPrefix, StringComparison.Ordinal)) return restDigits;

        return $"{trunkPrefix}{restDigits}";
    }

    #endregion Phone Profiles

    #region Arabic Name Normalization for Search Index

    /// <summary>
    /// Builds a search key: drops combining marks, format characters and tatweel, merges whitespace
    /// runs into one space, folds hamza-carrying alef, waw and yeh, teh marbuta and alef maksura to
    /// base letters, and lowercases ASCII letters. E.g. "أحمد   عليّ" gives "احمد علي".
    /// </summary>
    public static string NormalizeArabicNameForSearch(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(input);
        var sb = new StringBuilder(normalized.Length);
        // Starting as true drops leading whitespace; Trim removes the single trailing space that
        // can remain.
        var lastWasSpace = true;

        foreach (var ch in normalized)
        {
            var category = char.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.Format || ch == '\u0640')
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }

                continue;
            }

            var canonical = ch switch
            {
                'آ' or 'أ' or 'إ' or 'ٱ' => 'ا',
                'ة' => 'ه',
                'ى' => 'ي',
                'ؤ' => 'و',
                'ئ' => 'ي',
                _ => char.IsAsciiLetter(ch) ? char.ToLowerInvariant(ch) : ch
            };

            sb.Append(canonical);
            lastWasSpace = false;
        }

        return sb.ToString().Trim();
    }

    #endregion Arabic Name Normalization for Search Index

    #region Device Identifier

    public static (string? original, string? normalized) NormalizeDeviceIdentifier(
        string? rawIdentifier,
        bool treatArabicLettersAsBarcodeScan = true)
    {
        var original = StripInvisibleFormatChars(rawIdentifier)?.Trim();
        if (string.IsNullOrWhiteSpace(original))
        {
            return (null, null);
        }

        // Either the barcode-token normalizer or digit normalization plus upper-casing is chosen
        // by the flag; all whitespace is removed afterwards.
        var normalized = treatArabicLettersAsBarcodeScan
            ? BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(original)
            : BarcodeAndNumeralNormalizer.NormalizeDigits(original).ToUpperInvariant();

        var builder = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            if (!char.IsWhiteSpace(ch))
            {
                builder.Append(ch);
            }
        }

        var storedValue = builder.ToString();
        // When nothing remains after normalization, both values are null even though the original
        // had text.
        return string.IsNullOrEmpty(storedValue) ? (null, null) : (original, storedValue);
    }

    #endregion Device Identifier

    #region IMEI Validation

    /// <summary>
    /// Empty input is valid because the field is optional. The digits stay a string so leading
    /// zeros survive.
    /// </summary>
    public static (bool IsValidOrEmpty, string? OriginalTrimmed, string? NormalizedDigits, string? ErrorAr) NormalizeAndValidateImei(string? rawImei)
    {
        var trimmed = StripInvisibleFormatChars(rawImei)?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return (true, null, null, null);
        }

        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(trimmed);
        var builder = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            // Only whitespace, '-' and '/' are treated as separators; '.' and letters are
            // rejected.
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '/')
            {
                continue;
            }

            if (ch >= '0' && ch <= '9')
            {
                builder.Append(ch);
                continue;
            }

            // No digits are returned when a disallowed character is found.
            return (false, trimmed, null, "معرّف IMEI يجب أن يتكون من أرقام فقط دون حروف.");
        }

        var digits = builder.ToString();
        // 14 to 17 digits inclusive; the failure still returns the digits found.
        if (digits.Length is < 14 or > 17)
        {
            return (false, trimmed, digits, "طول معرّف IMEI يجب أن يكون بين 14 و17 رقماً مع حفظ الأصفار البادئة.");
        }

        return (true, trimmed, digits, null);
    }

    #endregion IMEI Validation

    #region Device Unlock Secret Protection

    /// <summary>
    /// Lower-case because keys are lowercased before the substring test.
    /// </summary>
    private static readonly string[] ForbiddenSecretAttributeTokens =
    {
        "passcode",
        "device_passcode",
        "devicepasscode",
        "pin_code",
        "pincode",
        "unlock_code",
        "unlock_pattern",
        "screen_lock",
        "lock_code",
        "password",
        "secret"
    };

    /// <summary>
    /// True when the key contains any token as a substring (so "customer_password_hint" matches),
    /// or the folded Arabic label contains one of the fixed phrases.
    /// </summary>
    public static bool IsReservedSecretAttributeKey(string? attributeKey, string? labelAr = null)
    {
        if (!string.IsNullOrWhiteSpace(attributeKey))
        {
            var key = attributeKey.Trim().ToLowerInvariant();
            foreach (var token in ForbiddenSecretAttributeTokens)
            {
                if (key.Contains(token, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(labelAr))
        {
            // The label is folded the same way as search names, so the phrases must be written in
            // folded form: "كلمه" with heh, not teh marbuta.
            var normalizedLabel = NormalizeArabicNameForSearch(labelAr);
            if (normalizedLabel.Contains("رمز القفل", StringComparison.Ordinal) ||
                normalizedLabel.Contains("باسورد الجهاز", StringComparison.Ordinal) ||
                normalizedLabel.Contains("نقش القفل", StringComparison.Ordinal) ||
                normalizedLabel.Contains("كلمه سر الجهاز", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches an Arabic or English lock/password phrase, then an optional ':', '=' or '-', then at
    /// least 3 characters from [A-Za-z0-9#*-]. "passcode: 1234" matches, "passcode: 12" does not.
    /// The GeneratedRegex attribute supplies this partial method's body, which is why the class is
    /// partial.
    /// </summary>
    [GeneratedRegex(
        @"(?:رمز\s*(?:القفل|الشاش[ةه]|الفتح|الجهاز|المرور)|كلم[ةه]\s*(?:المرور|السر)|باسورد\s*(?:الجهاز|الشاش[ةه]|العميل)?|باسوورد|نقش\s*القفل|device\s*passcode|screen\s*(?:pin|lock|passcode)|passcode|pin\s*code)\s*[:=\-]?\s*[A-Za-z0-9#*\-]{3,}",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EmbeddedSecretNoteRegex();

    /// <summary>
    /// Null or blank text never matches; other text passes through NormalizeDigits before matching,
    /// since the value part accepts only ASCII digits.
    /// </summary>
    public static bool ContainsEmbeddedDeviceSecretInGeneralText(string? generalText)
    {
        if (string.IsNullOrWhiteSpace(generalText))
        {
            return false;
        }

        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(generalText);
        return EmbeddedSecretNoteRegex().IsMatch(normalized);
    }

    #endregion Device Unlock Secret Protection

    #region CSV Formula Injection Mitigation

    /// <summary>
    /// Prefixes an apostrophe when the first character, or the first after leading spaces, is tab,
    /// CR, '+', '-', '=' or '@'. " =SUM(A1)" gives "' =SUM(A1)", and "-5" gives "'-5". Null gives
    /// an empty string.
    /// </summary>
    public static string NeutralizeCsvFormulaCell(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var first = value[0];
        var trimmed = value.TrimStart(' ');
        // An all-space value falls back to its first character, which is a space and is not
        // dangerous.
        var firstNonSpace = trimmed.Length > 0 ? trimmed[0] : first;

        var isDangerous =
            first is '\t' or '\r' or '+' or '-' or '=' or '@' ||
            firstNonSpace is '\t' or '\r' or '+' or '-' or '=' or '@';

        if (isDangerous)
        {
            return "'" + value;
        }

        return value;
    }

    /// <summary>
    /// Joins cells with commas and no line terminator. Neutralizing happens before quoting, so
    /// "=1,2" becomes "\"'=1,2\"".
    /// </summary>
    public static string FormatCsvRow(IEnumerable<string> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        var sb = new StringBuilder();
        var isFirst = true;

        foreach (var cell in cells)
        {
            if (!isFirst)
            {
                sb.Append(',');
            }

            isFirst = false;

            var safe = NeutralizeCsvFormulaCell(cell);
            // Cells with a comma, quote, CR or LF are wrapped in quotes, with inner quotes
            // doubled.
            if (safe.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            {
                sb.Append('"');
                sb.Append(safe.Replace("\"", "\"\"", StringComparison.Ordinal));
                sb.Append('"');
            }
            else
            {
                sb.Append(safe);
            }
        }

        return sb.ToString();
    }

    #endregion CSV Formula Injection Mitigation

    #region Invisible Characters

    /// <summary>
    /// Remove zero-width and bidi format controls that break equality, hashing, and search
    /// while preserving visible Arabic/English characters.
    /// </summary>
    private static string? StripInvisibleFormatChars(string? input)
    {
        // Null and empty values are returned unchanged, so callers can chain ?.Trim().
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        var builder = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
            {
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    #endregion Invisible Characters
}
