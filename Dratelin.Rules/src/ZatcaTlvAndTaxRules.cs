/*
 * Builds and reads the Base64 TLV payloads placed in Saudi e-invoice QR codes, and holds the tax
 * and address checks those payloads rely on. Both QR encoders go through BuildCoreTags1To5Bytes,
 * which validates the VAT number and writes tags 1 to 5 via WriteTlvUtf8 and WriteTlvBytes. The
 * Phase 2 encoder then appends tags 6 to 9 to the same byte sequence. TryDecodeTlvQrBase64 walks
 * that layout back into a ZatcaDecodedTlvQr and requires tags 1 to 5. The VAT breakdown and the
 * formatters work on plain values; the only shared value is the genesis hash, computed once at
 * type initialization.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace Dratelin.Rules;

/// <summary>
/// Decoded TLV payload for Phase 2 simplified invoices (tags 1–9 as per ZATCA/FATOORA specification).
/// </summary>
public sealed record ZatcaDecodedTlvQr(
    string SellerName,
    string VatRegistrationNumber,
    string InvoiceTimestampIso,
    string TotalWithVatFormatted,
    string VatTotalFormatted,
    string? XmlInvoiceHashBase64,
    string? EcdsaSignatureText,
    byte[]? EcdsaPublicKeyDer,
    byte[]? CertificateSignatureBytes);

/// <summary>
/// ZATCA-grade Saudi e-invoicing rules:
/// Phase 1/2 QR tags, timestamps, inclusive VAT decomposition, and KSA VAT/National Address validation.
/// </summary>
public static class ZatcaTlvAndTaxRules
{
    /// <summary>Default Saudi VAT rate percent.</summary>
    public static readonly decimal StandardSaudiVatPercent = 15.00m;

    public const string CountryCodeSaudiArabia = "SA";
    public const string CurrencyCodeSaudiRiyal = "SAR";
    public const string InvoiceTypeCodeStandardOrSimplified = "388";
    public const string InvoiceTypeCodeCreditNote = "381";
    public const string InvoiceTypeCodeDebitNote = "383";
    public const string SubTypeSimplifiedInvoice = "0200000";
    public const string SubTypeStandardInvoice = "0100000";

    /// <summary>Chain seed for the first invoice: Base64 of the lowercase hex SHA-256 of literal "0".</summary>
    public static string GenesisPreviousInvoiceHash { get; } = ComputeGenesisPreviousInvoiceHash();

    /// <summary>
    /// Runs once, through the static property initializer; the value does not change afterwards.
    /// </summary>
    private static string ComputeGenesisPreviousInvoiceHash()
    {
        // The ASCII byte for the digit zero is hashed, and the 32-byte digest becomes a
        // 64-character lowercase hex string. The Base64 of those 64 UTF-8 bytes is an 88-character
        // string.
        var sha256HexLower = Convert.ToHexStringLower(SHA256.HashData("0"u8));
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sha256HexLower));
    }

    /// <summary>Returns <c>true</c> only when the operating tenant country code is Saudi Arabia (SA).</summary>
    public static bool IsTenantEligibleForZatca(string? tenantCountryCode)
        => string.Equals(tenantCountryCode?.Trim(), CountryCodeSaudiArabia, StringComparison.OrdinalIgnoreCase);

    /// <summary>Strict validation for Saudi VAT number (15 digits, starts & ends with 3).</summary>
    public static ZatcaVatValidationResult ValidateSaudiVatNumber(string? rawVatNumber)
    {
        // Null, empty and whitespace-only input all fail here with an empty normalized number.
        if (string.IsNullOrWhiteSpace(rawVatNumber))
        {
            return new ZatcaVatValidationResult(false, string.Empty, "يرجى إدخال الرقم الضريبي المكون من 15 رقماً.");
        }

        // Digit normalization runs before the ASCII check below, so characters it maps to 0–9 are
        // accepted, and anything it leaves outside 0–9 is rejected.
        var normalizedValue = BarcodeAndNumeralNormalizer.NormalizeDigits(rawVatNumber.Trim());
        var digitCharacters = new System.Text.StringBuilder(15);

        foreach (var character in normalizedValue)
        {
            // Spaces and hyphens are dropped, so "3001-2345-6789-003" collects the 15 digits
            // "300123456789003". Any other non-digit ends validation with an empty normalized
            // number.
            if (char.IsWhiteSpace(character) || character == '-') continue;
            if (character is >= '0' and <= '9') digitCharacters.Append(character);
            else return new ZatcaVatValidationResult(false, string.Empty, "الرقم الضريبي السعودي يجب أن يتكون من أرقام فقط.");
        }

        var vatNumber = digitCharacters.ToString();

        // A 14- or 16-digit value, or one not starting and ending with 3, fails here but still
        // returns the stripped digits, unlike the character failure above.
        if (vatNumber.Length != 15 || vatNumber[0] != '3' || vatNumber[^1] != '3')
        {
            return new ZatcaVatValidationResult(false, vatNumber, "الرقم الضريبي السعودي يجب أن يتكون من 15 رقماً ويبدأ بالرقم 3 وينتهي بالرقم 3.");
        }

        return new ZatcaVatValidationResult(true, vatNumber, null);
    }

    /// <summary>Validates KSA National Address fields. <paramref name="strictPhase2Mode"/> enforces 4-digit building no. and 5-digit postal code.</summary>
    public static ZatcaNationalAddressValidationResult ValidateNationalAddress(
        string? buildingNumber,
        string? streetName,
        string? districtName,
        string? cityName,
        string? postalCode,
        bool strictPhase2Mode)
    {
        // Building number and postal code keep only ASCII digits after normalization, so "12-34"
        // becomes "1234"; the three name fields are only trimmed.
        var normalizedBuilding = NormalizeFixedNumericToken(buildingNumber);
        var normalizedPostalCode = NormalizeFixedNumericToken(postalCode);
        var normalizedStreet = (streetName ?? string.Empty).Trim();
        var normalizedDistrict = (districtName ?? string.Empty).Trim();
        var normalizedCity = (cityName ?? string.Empty).Trim();

        // City is required in both modes. In non-strict mode it is the only check, so empty
        // building, postal code, street and district all pass.
        if (string.IsNullOrWhiteSpace(normalizedCity))
        {
            return new ZatcaNationalAddressValidationResult(false, normalizedBuilding, normalizedStreet, normalizedDistrict, normalizedCity, normalizedPostalCode, "يرجى إدخال اسم المدينة في العنوان الوطني.");
        }

        // Strict checks run in order and return on the first failure, so a bad building number
        // hides a bad postal code. Lengths are counted on the digit-only values.
        if (strictPhase2Mode)
        {
            if (normalizedBuilding.Length != 4)
            {
                return new ZatcaNationalAddressValidationResult(false, normalizedBuilding, normalizedStreet, normalizedDistrict, normalizedCity, normalizedPostalCode, "رقم المبنى في العنوان الوطني للمرحلة الثانية يجب أن يتكون من 4 أرقام.");
            }

            if (normalizedPostalCode.Length != 5)
            {
                return new ZatcaNationalAddressValidationResult(false, normalizedBuilding, normalizedStreet, normalizedDistrict, normalizedCity, normalizedPostalCode, "الرمز البريدي السعودي في المرحلة الثانية يجب أن يتكون من 5 أرقام.");
            }

            if (string.IsNullOrWhiteSpace(normalizedStreet) || string.IsNullOrWhiteSpace(normalizedDistrict))
            {
                return new ZatcaNationalAddressValidationResult(false, normalizedBuilding, normalizedStreet, normalizedDistrict, normalizedCity, normalizedPostalCode, "يرجى استكمال اسم الشارع والحي للعنوان الوطني المعتمد في المرحلة الثانية.");
            }
        }

        // Every return path, valid or not, carries the same normalized fields.
        return new ZatcaNationalAddressValidationResult(true, normalizedBuilding, normalizedStreet, normalizedDistrict, normalizedCity, normalizedPostalCode, null);
    }

    /// <summary>Phase 1: Base64 QR (tags 1–5). Delegates to a shared prefix writer.</summary>
    public static string EncodePhase1QrBase64(
        string sellerLegalName,
        string vatRegistrationNumber,
        DateTimeOffset issueTimestampUtc,
        decimal totalWithVatMajor,
        decimal vatTotalMajor)
    {
        // An invalid VAT number throws ArgumentException from the core builder instead of
        // returning a failure.
        return Convert.ToBase64String(BuildCoreTags1To5Bytes(sellerLegalName, vatRegistrationNumber, issueTimestampUtc, totalWithVatMajor, vatTotalMajor));
    }

    /// <summary>Phase 2: Base64 QR (tags 1–9) for paired real-time reporting / clearance.</summary>
    public static string EncodePhase2QrBase64(
        string sellerLegalName,
        string vatRegistrationNumber,
        DateTimeOffset issueTimestampUtc,
        decimal totalWithVatMajor,
        decimal vatTotalMajor,
        string xmlInvoiceHashBase64,
        string ecdsaSignatureBase64,
        byte[] ecdsaPublicKeySpkiDer,
        byte[]? certificateSignatureBytes = null)
    {
        // These guards run before any bytes are built: a blank hash or signature, or a null key,
        // throws instead of producing a QR.
        ArgumentException.ThrowIfNullOrWhiteSpace(xmlInvoiceHashBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(ecdsaSignatureBase64);
        ArgumentNullException.ThrowIfNull(ecdsaPublicKeySpkiDer);

        using var buffer = new MemoryStream(512);
        // Tags 1–5 are built the same way as in Phase 1, so a Phase 2 payload begins with the
        // exact bytes of the matching Phase 1 payload.
        var core = BuildCoreTags1To5Bytes(sellerLegalName, vatRegistrationNumber, issueTimestampUtc, totalWithVatMajor, vatTotalMajor);
        buffer.Write(core, 0, core.Length);

        // Hash and signature are stored as the UTF-8 bytes of their trimmed Base64 text, while
        // tags 8 and 9 carry raw bytes; the decoder reverses this split.
        WriteTlvUtf8(buffer, 6, xmlInvoiceHashBase64.Trim());
        WriteTlvUtf8(buffer, 7, ecdsaSignatureBase64.Trim());
        WriteTlvBytes(buffer, 8, ecdsaPublicKeySpkiDer);
        // Tag 9 is left out when the array is null or empty, which gives an eight-tag payload.
        if (certificateSignatureBytes is { Length: > 0 })
        {
            WriteTlvBytes(buffer, 9, certificateSignatureBytes);
        }

        return Convert.ToBase64String(buffer.ToArray());
    }

    /// <summary>Decodes Phase 1 (5-tag) and Phase 2 (9-tag) Base64 TLV structures. Returns <c>false</c> for invalid or truncated envelopes.</summary>
    public static bool TryDecodeTlvQrBase64(string? base64Payload, out ZatcaDecodedTlvQr? decoded)
    {
        decoded = null;
        // Blank input and text that Convert.FromBase64String rejects both return false, with
        // decoded left null.
        if (string.IsNullOrWhiteSpace(base64Payload))
        {
            return false;
        }

        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(base64Payload.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // A tag seen twice keeps its last value.
        var byTag = new Dictionary<int, byte[]>();
        var index = 0;
        // Each entry is one tag byte, one length byte and that many value bytes. For example, 01
        // 03 61 62 63 stores tag 1 as the three bytes of "abc".
        while (index < raw.Length)
        {
            // At least a tag byte and a length byte must remain, so one stray trailing byte fails
            // the whole payload.
            if (index + 2 > raw.Length)
            {
                return false;
            }

            int tag = raw[index++];
            int length = raw[index++];
            // Lengths 0x81 and 0x82 are read as long-form markers only when a value of that
            // single-byte length would run past the end; any other byte is the length itself.
            if (length == 0x81 && index + length > raw.Length)
            {
                if (index >= raw.Length)
                {
                    return false;
                }

                length = raw[index++];
            }
            else if (length == 0x82 && index + length > raw.Length)
            {
                // Two bytes must follow the marker to form the big-endian length.
                if (index + 1 >= raw.Length)
                {
                    return false;
                }

                length = (raw[index] << 8) | raw[index + 1];
                index += 2;
            }

            // Tag 0 is rejected. A value that would run past the buffer fails the decode instead
            // of being cut short.
            if (tag == 0 || index + length > raw.Length)
            {
                return false;
            }

            byTag[tag] = raw.AsSpan(index, length).ToArray();
            index += length;
        }

        // Tags 1 to 5 are required and 6 to 9 are optional, so a Phase 1 payload decodes with the
        // last four fields null.
        if (!byTag.TryGetValue(1, out var sellerBytes)
            || !byTag.TryGetValue(2, out var vatBytes)
            || !byTag.TryGetValue(3, out var tsBytes)
            || !byTag.TryGetValue(4, out var totalBytes)
            || !byTag.TryGetValue(5, out var vatTotalBytes))
        {
            return false;
        }

        byte[]? xmlHash = byTag.TryGetValue(6, out var x) ? x : null;
        byte[]? ecdsa = byTag.TryGetValue(7, out var e) ? e : null;
        byte[]? pubKey = byTag.TryGetValue(8, out var p) ? p : null;
        byte[]? certSig = byTag.TryGetValue(9, out var c) ? c : null;

        // Tag values become strings through UTF-8 decoding with no format check, so the timestamp
        // and amounts come back exactly as written.
        decoded = new ZatcaDecodedTlvQr(
            System.Text.Encoding.UTF8.GetString(sellerBytes),
            System.Text.Encoding.UTF8.GetString(vatBytes),
            System.Text.Encoding.UTF8.GetString(tsBytes),
            System.Text.Encoding.UTF8.GetString(totalBytes),
            System.Text.Encoding.UTF8.GetString(vatTotalBytes),
            xmlHash is not null ? System.Text.Encoding.UTF8.GetString(xmlHash) : null,
            ecdsa is not null ? System.Text.Encoding.UTF8.GetString(ecdsa) : null,
            pubKey,
            certSig);
        return true;
    }

    /// <summary>
    /// Splits a VAT-inclusive amount in minor units into net and VAT. Net is the total divided by
    /// one plus the rate, rounded half away from zero, and VAT is the remainder, so net plus VAT
    /// equals the total. At 15%, 11500 gives 10000 and 1500; 100 gives 86.96, rounded to 87, with
    /// VAT 13.
    /// </summary>
    public static (long SubtotalMinor15, long VatMinor15, long TotalInclusiveMinor15) ComputeSaudiVatBreakdownFromInclusiveMinor(
        long totalInclusiveMinor,
        decimal vatRatePercent = 15.00m)
    {
        // A zero or negative total, or a rate of zero or less, is returned unchanged as the net
        // amount with zero VAT.
        if (totalInclusiveMinor <= 0 || vatRatePercent <= 0m)
        {
            return (totalInclusiveMinor, 0, totalInclusiveMinor);
        }

        var vatFactor = 1m + (vatRatePercent / 100m);
        var subtotalMinor = (long)Math.Round(totalInclusiveMinor / vatFactor, 0, MidpointRounding.AwayFromZero);
        var vatMinor = totalInclusiveMinor - subtotalMinor;
        return (subtotalMinor, vatMinor, totalInclusiveMinor);
    }

    /// <summary>
    /// Converts to UTC before formatting, so a timestamp at +03:00 is written three hours earlier,
    /// with a literal Z and no fractional seconds.
    /// </summary>
    public static string FormatTimestampSaudiIso(DateTimeOffset utcTimestamp)
        => utcTimestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Scale is clamped to 0–4 before dividing, but the output always has two decimals. 12345 at
    /// scale 2 gives "123.45", 12346 at scale 3 gives "12.35", and 12345 at scale 0 gives
    /// "12345.00".
    /// </summary>
    public static string FormatMinorToZatcaDecimal(long minorUnits, int minorUnitScale = 2)
    {
        var divisor = (decimal)Math.Pow(10, Math.Clamp(minorUnitScale, 0, 4));
        var major = minorUnits / divisor;
        return major.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // --- Internals -----------------------------------------------------------

    private static byte[] BuildCoreTags1To5Bytes(
        string sellerLegalName,
        string vatRegistrationNumber,
        DateTimeOffset issueTimestampUtc,
        decimal totalWithVatMajor,
        decimal vatTotalMajor)
    {
        // Tag 2 gets the normalized digits, not the raw text. An invalid number throws with the
        // Arabic validation message as the exception text.
        var vatValidation = ValidateSaudiVatNumber(vatRegistrationNumber);
        if (!vatValidation.IsValid)
        {
            throw new ArgumentException(vatValidation.ValidationErrorAr, nameof(vatRegistrationNumber));
        }

        // A blank seller name is replaced by a fixed Arabic default.
        var sellerText = string.IsNullOrWhiteSpace(sellerLegalName) ? "مركز مشترك" : sellerLegalName.Trim();
        // Names over 200 UTF-8 bytes are cut to 80 UTF-16 characters. At no more than 3 bytes per
        // character, that is at most 240 bytes, which stays within the 255-byte TLV limit.
        if (System.Text.Encoding.UTF8.GetByteCount(sellerText) > 200)
        {
            sellerText = sellerText[..Math.Min(sellerText.Length, 80)];
        }

        using var stream = new MemoryStream(256);
        WriteTlvUtf8(stream, 1, sellerText);
        WriteTlvUtf8(stream, 2, vatValidation.NormalizedVatNumber);
        // Amounts use invariant culture and two decimals, so 115.5 becomes "115.50" whatever the
        // current culture's decimal separator.
        WriteTlvUtf8(stream, 3, FormatTimestampSaudiIso(issueTimestampUtc));
        WriteTlvUtf8(stream, 4, totalWithVatMajor.ToString("0.00", CultureInfo.InvariantCulture));
        WriteTlvUtf8(stream, 5, vatTotalMajor.ToString("0.00", CultureInfo.InvariantCulture));
        return stream.ToArray();
    }

    private static void WriteTlvUtf8(MemoryStream stream, byte tag, string textValue)
    {
        WriteTlvBytes(stream, tag, System.Text.Encoding.UTF8.GetBytes(textValue));
    }

    /// <summary>
    /// The length is a single byte, so values are limited to 255 bytes. A larger value throws,
    /// which abandons the whole payload being built.
    /// </summary>
    private static void WriteTlvBytes(MemoryStream stream, byte tag, ReadOnlySpan<byte> valueBytes)
    {
        stream.WriteByte(tag);
        if (valueBytes.Length > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(valueBytes), $"TLV tag {tag} length {valueBytes.Length} exceeds 255 bytes.");
        }

        stream.WriteByte((byte)valueBytes.Length);
        stream.Write(valueBytes);
    }

    /// <summary>
    /// Unlike the VAT check, any non-digit is silently dropped instead of rejected, and blank input
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeFixedNumericToken(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var normalized = BarcodeAndNumeralNormalizer.NormalizeDigits(raw.Trim());
        var digits = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (character is >= '0' and <= '9') digits.Append(character);
        }

        return digits.ToString();
    }
}
