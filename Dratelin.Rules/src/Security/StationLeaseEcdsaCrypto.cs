using System;
using System.Security.Cryptography;
using System.Text;

namespace Dratelin.Rules.Security;

/// <summary>
/// ECDSA P-256 with SHA-256 over the UTF-8 bytes of a canonical lease payload. Signatures are
/// Base64 of the fixed 64-byte IEEE P1363 form (r || s), so every signature has the same length
/// and no DER parsing is involved in verification.
/// </summary>
public static class StationLeaseEcdsaCrypto
{
    private const string PublicKeyPemLabel = "PUBLIC KEY";
    private const string NistP256Oid = "1.2.840.10045.3.1.7";
    private const int P1363SignatureBytes = 64;
    private const DSASignatureFormat SignatureFormat = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;

    /// <summary>
    /// Throws unless <paramref name="pem"/> is exactly one "BEGIN PUBLIC KEY" block holding a P-256
    /// key. A trusted-key setting that also carries a private key is rejected, so a signing key can
    /// never end up configured on a station by mistake.
    /// </summary>
    /// <exception cref="ArgumentException">The PEM is null, empty or whitespace.</exception>
    /// <exception cref="CryptographicException">The PEM is anything other than one P-256 public key.</exception>
    public static void ValidatePublicKeyOnlyPem(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);

        using var key = TryImportP256PublicKey(pem, out var failure);
        if (key is null)
        {
            throw new CryptographicException(failure);
        }
    }

    /// <summary>
    /// Signs the canonical payload with a P-256 private key given as "EC PRIVATE KEY" (SEC1) or
    /// "PRIVATE KEY" (PKCS#8) PEM. Keys on other curves are refused, because verification only
    /// trusts P-256 and such a signature could never be accepted.
    /// </summary>
    public static string SignCanonicalPayload(string payload, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);

        var parameters = ecdsa.ExportParameters(includePrivateParameters: true);
        try
        {
            if (!IsNistP256(parameters.Curve))
            {
                throw new CryptographicException("Lease signing keys must be ECDSA P-256.");
            }
        }
        finally
        {
            if (parameters.D is not null)
            {
                CryptographicOperations.ZeroMemory(parameters.D);
            }
        }

        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, SignatureFormat);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// Returns false rather than throwing on any bad input (missing values, malformed Base64, a
    /// key that is not a P-256 public key PEM, a wrong-length signature), so a corrupt lease is
    /// treated exactly like a forged one.
    /// </summary>
    public static bool VerifyCanonicalSignature(string payload, string signatureBase64, string publicKeyPem)
    {
        if (payload is null || string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        var signature = new byte[P1363SignatureBytes];
        if (!Convert.TryFromBase64String(signatureBase64.Trim(), signature, out var written) || written != P1363SignatureBytes)
        {
            return false;
        }

        using var key = TryImportP256PublicKey(publicKeyPem, out _);
        if (key is null)
        {
            return false;
        }

        try
        {
            return key.VerifyData(Encoding.UTF8.GetBytes(payload), signature, HashAlgorithmName.SHA256, SignatureFormat);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared by validation and verification so both accept exactly the same keys; returns null
    /// with a reason instead of throwing, which lets verification stay exception-free.
    /// </summary>
    private static ECDsa? TryImportP256PublicKey(string pem, out string failure)
    {
        var text = pem.AsSpan();
        if (!PemEncoding.TryFind(text, out var fields))
        {
            failure = "The lease public key is not a PEM block.";
            return null;
        }

        if (!text[fields.Label].SequenceEqual(PublicKeyPemLabel.AsSpan()))
        {
            failure = $"The lease public key PEM must be a \"{PublicKeyPemLabel}\" block, not \"{text[fields.Label]}\".";
            return null;
        }

        // Anything after the first block (a second key, a private key) makes the value ambiguous.
        if (PemEncoding.TryFind(text[fields.Location.End..], out _))
        {
            failure = "The lease public key PEM must contain exactly one PEM block.";
            return null;
        }

        var der = new byte[fields.DecodedDataLength];
        if (!Convert.TryFromBase64Chars(text[fields.Base64Data], der, out var derLength) || derLength != der.Length)
        {
            failure = "The lease public key PEM has invalid Base64 content.";
            return null;
        }

        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(der, out var consumed);
            if (consumed != der.Length)
            {
                failure = "The lease public key has trailing data after the SubjectPublicKeyInfo.";
                ecdsa.Dispose();
                return null;
            }

            if (!IsNistP256(ecdsa.ExportParameters(includePrivateParameters: false).Curve))
            {
                failure = "The lease public key must be on the P-256 curve.";
                ecdsa.Dispose();
                return null;
            }
        }
        catch (CryptographicException ex)
        {
            failure = "The lease public key is not a valid EC SubjectPublicKeyInfo: " + ex.Message;
            ecdsa.Dispose();
            return null;
        }

        failure = string.Empty;
        return ecdsa;
    }

    private static bool IsNistP256(ECCurve curve)
    {
        return curve.IsNamed && string.Equals(curve.Oid.Value, NistP256Oid, StringComparison.Ordinal);
    }
}
