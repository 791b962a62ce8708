/*
 * Encrypts and decrypts secret bytes with Windows DPAPI under the current user's profile, tying
 * each blob to a purpose scope. Protect and Unprotect check their input the same way and then
 * derive the same entropy from the station salt and the trimmed scope. A blob therefore opens only
 * for the same Windows user with the same salt and scope.
 */
using System.Security.Cryptography;
using System.Text;
using Dratelin.Desktop.Runtime.Security;

namespace Dratelin.Desktop.Host.Security;

public sealed class DpapiDesktopSecretProtector : IDesktopSecretProtector
{
    /// <summary>
    /// Stored already trimmed and mixed into every entropy value, so a different salt cannot
    /// unprotect blobs made under this one.
    /// </summary>
    private readonly string _stationEntropySalt;

    public DpapiDesktopSecretProtector(string stationEntropySalt = "dratelin-cloud-windows-station-v1")
    {
        if (string.IsNullOrWhiteSpace(stationEntropySalt))
        {
            throw new ArgumentException("Station entropy salt is required.", nameof(stationEntropySalt));
        }

        _stationEntropySalt = stationEntropySalt.Trim();
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintextSecret, string purposeScope)
    {
        if (plaintextSecret.IsEmpty)
        {
            throw new ArgumentException("Plaintext secret cannot be empty.", nameof(plaintextSecret));
        }

        if (string.IsNullOrWhiteSpace(purposeScope))
        {
            throw new ArgumentException("Purpose scope is required.", nameof(purposeScope));
        }

        var entropy = BuildScopedEntropy(purposeScope);
        return ProtectedData.Protect(plaintextSecret.ToArray(), entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedBlob, string purposeScope)
    {
        if (protectedBlob.IsEmpty)
        {
            throw new ArgumentException("Protected blob cannot be empty.", nameof(protectedBlob));
        }

        if (string.IsNullOrWhiteSpace(purposeScope))
        {
            throw new ArgumentException("Purpose scope is required.", nameof(purposeScope));
        }

        var entropy = BuildScopedEntropy(purposeScope);
        return ProtectedData.Unprotect(protectedBlob.ToArray(), entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Example: salt "s" and scope " keys " become "s|keys", hashed to 32 bytes; scopes that differ
    /// only by outer whitespace share entropy.
    /// </summary>
    private byte[] BuildScopedEntropy(string purposeScope)
    {
        var material = _stationEntropySalt + "|" + purposeScope.Trim();
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }
}
