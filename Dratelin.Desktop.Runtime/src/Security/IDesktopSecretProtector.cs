/*
 * Declares a pair of calls turning secret bytes into a protected blob and back, each scoped by a
 * purpose string.
 */
using System.Security.Cryptography;

namespace Dratelin.Desktop.Runtime.Security;

public interface IDesktopSecretProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintextSecret, string purposeScope);

    byte[] Unprotect(ReadOnlySpan<byte> protectedBlob, string purposeScope);
}
