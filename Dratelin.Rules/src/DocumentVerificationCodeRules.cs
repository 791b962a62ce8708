/*
 * Builds and checks document verification codes: an HMAC-SHA256, under a key the caller supplies,
 * of snapshot, tenant, document number and minor-unit amount, cut to 80 bits and written as 16
 * Crockford base32 characters. Keys come from DeriveHmacKey or from the legacy fixed key. A typed
 * code goes through TryNormalizeVerificationCode, then is compared with a freshly computed code by
 * FixedTimeEquals.
 */
using System.Security.Cryptography;

namespace Dratelin.Rules;

public static class DocumentVerificationCodeRules
{
    /// <summary>
    /// 16 characters of 5 bits each hold exactly the 80 bits taken from 10 hash bytes.
    /// </summary>
    public const int CanonicalCodeLength = 16;

    // Crockford base32 alphabet (no I, L, O, U characters)
    private const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly byte[] DefaultDomainHmacKey = SHA256.HashData("DratelinCloud:M34:DocumentVerificationKey:v1"u8);

    /// <summary>Derive the canonical verification signing key via HKDF (SHA-256).</summary>
    public static byte[] DeriveHmacKey(string rawSecret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawSecret);
        // The secret is trimmed first, so values that differ only in surrounding whitespace give
        // the same 32-byte key; no salt is used.
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            System.Text.Encoding.UTF8.GetBytes(rawSecret.Trim()),
            32,
            null,
            "Dratelin.Cloud.DocumentVerification.HmacSha256.v1"u8.ToArray());
    }

    public static byte[] GetLegacyDefaultDomainHmacKey()
    {
        // The spread returns a new array, so callers cannot alter the shared key, which is the
        // SHA-256 of a fixed label.
        return [.. DefaultDomainHmacKey];
    }

    public static string ComputeVerificationCode(Guid snapshotId, Guid tenantId, string documentNumber, long totalAmountMinor, ReadOnlySpan<byte> hmacKeyOverride = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(documentNumber);

        // The built-in domain key stands in source, so anyone could sign under it: a caller must
        // pass its own key (DeriveHmacKey), or the legacy key explicitly to check codes under it.
        if (hmacKeyOverride.IsEmpty)
        {
            throw new ArgumentException("A verification signing key is required.", nameof(hmacKeyOverride));
        }

        // Trimming the document number keeps leading or trailing padding from changing the code.
        string canonicalPayload = $"{snapshotId:D}|{tenantId:D}|{documentNumber.Trim()}|{totalAmountMinor}";
        byte[] payloadBytes = System.Text.Encoding.UTF8.GetBytes(canonicalPayload);

        Span<byte> hashBytes = stackalloc byte[32];
        HMACSHA256.HashData(hmacKeyOverride, payloadBytes, hashBytes);

        Span<char> buffer = stackalloc char[CanonicalCodeLength];
        int bufferedBitCount = 0;
        int bitsBuffer = 0;
        int charIndex = 0;

        // Example: byte 0 brings 8 bits, one character goes out and 3 bits stay; byte 1 makes 11,
        // two characters go out and 1 bit stays; after 10 bytes all 80 bits are used.
        for (int i = 0; i < 10; i++)
        {
            bitsBuffer = (bitsBuffer << 8) | hashBytes[i];
            bufferedBitCount += 8;

            while (bufferedBitCount >= 5 && charIndex < CanonicalCodeLength)
            {
                bufferedBitCount -= 5;
                // The mask reads only the next 5 unread bits; stale higher bits left in bitsBuffer
                // are ignored.
                int v = (bitsBuffer >> bufferedBitCount) & 0b11111;
                buffer[charIndex++] = CrockfordAlphabet[v];
            }
        }

        return new string(buffer);
    }

    public static bool TryNormalizeVerificationCode(string rawCode, out string normalizedCode)
    {
        normalizedCode = string.Empty;
        if (string.IsNullOrWhiteSpace(rawCode))
        {
            return false;
        }

        Span<char> buffer = stackalloc char[CanonicalCodeLength];
        int charIndex = 0;
        string trimmed = rawCode.Trim();

        // Hyphens and whitespace are skipped, so "abcd-efgh-jkmn-pqrs" normalizes to
        // "ABCDEFGHJKMNPQRS".
        for (int i = 0; i < trimmed.Length; i++)
        {
            char source = trimmed[i];
            if (source == '-' || char.IsWhiteSpace(source))
            {
                continue;
            }

            char upper = char.ToUpperInvariant(source);
            char canonical = upper switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => upper
            };

            if (!CrockfordAlphabet.Contains(canonical, StringComparison.Ordinal))
            {
                return false;
            }

            // A 17th valid character fails here at once; fewer than 16 fails after the loop.
            if (charIndex >= CanonicalCodeLength)
            {
                return false;
            }

            buffer[charIndex++] = canonical;
        }

        if (charIndex != CanonicalCodeLength)
        {
            return false;
        }

        normalizedCode = new string(buffer);
        return true;
    }

    public static bool FixedTimeEquals(string expectedCode, string candidateCode)
    {
        if (string.IsNullOrEmpty(expectedCode) || string.IsNullOrEmpty(candidateCode))
        {
            return false;
        }

        byte[] expectedBytes = System.Text.Encoding.ASCII.GetBytes(expectedCode);
        byte[] candidateBytes = System.Text.Encoding.ASCII.GetBytes(candidateCode);

        // Lengths are checked first; codes of equal length are compared in a time that does not
        // depend on where they differ.
        return expectedBytes.Length == candidateBytes.Length &&
               CryptographicOperations.FixedTimeEquals(expectedBytes, candidateBytes);
    }
}
