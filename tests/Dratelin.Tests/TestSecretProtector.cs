using System.Security.Cryptography;
using System.Text;
using Dratelin.Desktop.Runtime.Security;

namespace Dratelin.Tests;

/// <summary>
/// Test-only stand-in for Windows DPAPI: AES-GCM under a key held in memory for the life of the
/// instance, with the purpose scope bound as associated data so a wrong scope fails to unprotect.
/// </summary>
public sealed class TestSecretProtector : IDesktopSecretProtector
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public byte[] Protect(ReadOnlySpan<byte> plaintextSecret, string purposeScope)
    {
        byte[] blob = new byte[12 + 16 + plaintextSecret.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using AesGcm aes = new(_key, 16);
        aes.Encrypt(blob.AsSpan(0, 12), plaintextSecret, blob.AsSpan(28), blob.AsSpan(12, 16), Encoding.UTF8.GetBytes(purposeScope));
        return blob;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedBlob, string purposeScope)
    {
        byte[] plain = new byte[protectedBlob.Length - 28];
        using AesGcm aes = new(_key, 16);
        aes.Decrypt(protectedBlob[..12], protectedBlob[28..], protectedBlob.Slice(12, 16), plain, Encoding.UTF8.GetBytes(purposeScope));
        return plain;
    }
}
