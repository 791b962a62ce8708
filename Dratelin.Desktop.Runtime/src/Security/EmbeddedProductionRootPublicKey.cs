/*
 * Holds a PEM-encoded P-256 public key and its key identifier as constants. It also decides from
 * three environment variables whether the process runs in a development or test environment; any
 * one of them marking non-production is enough.
 */
using System;

namespace Dratelin.Desktop.Runtime.Security;

/// <summary>
/// P‑256 public key embedded in the shipped binary.
/// </summary>
public static class EmbeddedProductionRootPublicKey
{
    public const string Pem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/esWBLQl4+priarMkkRBBANcQPsq\n" +
        "G4YoLXXOIb85XTTovtpbOeuKA1g3PDiBaAbdF277fpm0KyqtTXSVM2TbUQ==\n" +
        "-----END PUBLIC KEY-----";

    public const string KeyId = "ecdsa-p256-3dff273b48b8d308";

    public static bool IsDevelopmentOrTestEnvironment()
    {
        // Evaluation stops at the first match, so a value of Production in one variable does not
        // override Development or Test in another.
        return IsNonProductionEnvValue(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"))
               || IsNonProductionEnvValue(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"))
               || IsNonProductionEnvValue(Environment.GetEnvironmentVariable("DRATELIN_ENVIRONMENT"));
    }

    private static bool IsNonProductionEnvValue(string? value)
    {
        // An unset or blank variable never counts as non-production.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // Matching trims the value and ignores case, so " testing " qualifies.
        return string.Equals(normalized, "Development", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "Test", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "Testing", StringComparison.OrdinalIgnoreCase);
    }
}
