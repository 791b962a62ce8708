/*
 * Manages the station's root keys. Three random 32-byte keys are made once, wrapped by an
 * IDesktopSecretProtector and saved as a JSON envelope, then unwrapped on later loads.
 * LoadOrCreateIsolatedDatabaseKeys calls LoadOrCreateKeys and uses HKDF to expand the SQLCipher
 * root key into one key per database and the trusted-time root key into two HMAC subkeys. It
 * zeroes the root keys before it returns. A second protected file holds the PEM public key for
 * lease checks, picked from a configured value, a stored value or a built-in key. Both files are
 * written to a temporary file and then moved into place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dratelin.Rules.Security;

namespace Dratelin.Desktop.Runtime.Security;

/// <summary>
/// Station key material unwrapped via <see cref="IDesktopSecretProtector"/>.
/// </summary>
public sealed record StationUnwrappedKeySet(
    byte[] SqlCipherKey,
    byte[] AttachmentAesGcmKey,
    byte[] TrustedTimeHmacKey);

/// <summary>Per-database SQLCipher keys and HMAC keys derived via HKDF.</summary>
public sealed record StationIsolatedDatabaseKeys(
    byte[] StationDbKey,
    byte[] SnapshotDbKey,
    byte[] OperationsDbKey,
    byte[] LeaseDbKey,
    byte[] TimeDbKey,
    byte[] TrustedTimeHmacKey,
    byte[] LeaseIntegrityHmacKey,
    byte[] AttachmentAesGcmKey) : IDisposable
{
    /// <summary>
    /// Zeroes all eight arrays in place. Any other holder of these array references sees zeros
    /// afterwards, so call this only once every consumer is done with the keys.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(StationDbKey);
        CryptographicOperations.ZeroMemory(SnapshotDbKey);
        CryptographicOperations.ZeroMemory(OperationsDbKey);
        CryptographicOperations.ZeroMemory(LeaseDbKey);
        CryptographicOperations.ZeroMemory(TimeDbKey);
        CryptographicOperations.ZeroMemory(TrustedTimeHmacKey);
        CryptographicOperations.ZeroMemory(LeaseIntegrityHmacKey);
        CryptographicOperations.ZeroMemory(AttachmentAesGcmKey);
    }
}

/// <summary>
/// Loads or creates wrapped station keys in the station security directory; only protected key material is written to disk.
/// </summary>
public sealed class DesktopStationKeyMaterialManager
{
    /// <summary>
    /// Each root key is protected and unprotected under its own scope string. The same constant is
    /// used on both paths, so changing one of these values affects how existing files are read.
    /// </summary>
    private const string SqlCipherScope = "dratelin.desktop.sqlcipher.key.v1";
    private const string AttachmentScope = "dratelin.desktop.attachments.aesgcm.v1";
    private const string TimeHmacScope = "dratelin.desktop.trustedtime.hmac.v1";
    private const string LeasePubKeyScope = "dratelin.desktop.lease.pubkey.v1";

    /// <summary>
    /// The two salts differ, so the same master key and purpose give different outputs from
    /// DeriveDatabaseKey and DeriveHmacSubKey.
    /// </summary>
    private static readonly byte[] DbHkdfSalt = "dratelin.desktop.sqlcipher.hkdf.v1"u8.ToArray();
    private static readonly byte[] HmacHkdfSalt = "dratelin.desktop.hmac.hkdf.v1"u8.ToArray();

    /// <summary>
    /// Both file paths are fixed at construction under the security directory.
    /// </summary>
    private readonly string _keyEnvelopePath;
    private readonly string _leasePublicKeyEnvelopePath;
    private readonly IDesktopSecretProtector _protector;

    /// <param name="stationSecurityDirectory">Directory holding the protected key files; created if missing.</param>
    public DesktopStationKeyMaterialManager(
        string stationSecurityDirectory,
        IDesktopSecretProtector protector)
    {
        if (string.IsNullOrWhiteSpace(stationSecurityDirectory))
        {
            throw new ArgumentException("Station security directory is required.", nameof(stationSecurityDirectory));
        }

        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        // This does nothing if the directory already exists.
        Directory.CreateDirectory(stationSecurityDirectory);
        _keyEnvelopePath = Path.Combine(stationSecurityDirectory, "station-keyset.v1.json");
        _leasePublicKeyEnvelopePath = Path.Combine(stationSecurityDirectory, "lease-pubkey.v1.dpapi");
    }

    public string KeyEnvelopeFilePath => _keyEnvelopePath;

    /// <summary>HKDF-SHA256 subkey for SQLCipher (32 bytes).</summary>
    public static byte[] DeriveDatabaseKey(ReadOnlySpan<byte> masterKey, string databasePurpose)
    {
        // Keys longer than 32 bytes are accepted. Only shorter ones are rejected.
        if (masterKey.Length < 32)
        {
            throw new ArgumentException("Master key must be at least 32 bytes.", nameof(masterKey));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(databasePurpose);
        // HKDF is deterministic, so the same master key and trimmed purpose always give the same
        // 32 bytes. For example, " station.db " and "station.db" produce identical keys.
        var output = new byte[32];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            masterKey,
            output,
            DbHkdfSalt,
            Encoding.UTF8.GetBytes(databasePurpose.Trim()));
        return output;
    }

    /// <summary>HKDF-SHA256 subkey for HMAC tag material (32 bytes, salt distinct from SQLCipher keys).</summary>
    public static byte[] DeriveHmacSubKey(ReadOnlySpan<byte> masterKey, string purpose)
    {
        if (masterKey.Length < 32)
        {
            throw new ArgumentException("Master key must be at least 32 bytes.", nameof(masterKey));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // The output has the same length as database keys, but HmacHkdfSalt keeps it separate from
        // them.
        var output = new byte[32];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            masterKey,
            output,
            HmacHkdfSalt,
            Encoding.UTF8.GetBytes(purpose.Trim()));
        return output;
    }

    public StationUnwrappedKeySet LoadOrCreateKeys()
    {
        if (File.Exists(_keyEnvelopePath))
        {
            // The envelope file exists but holds the JSON literal null, so deserialization yields
            // null and this throws instead of continuing.
            var persisted = JsonSerializer.Deserialize<PersistedWrappedKeyEnvelope>(File.ReadAllText(_keyEnvelopePath, Encoding.UTF8))
                ?? throw new CryptographicException("Wrapped station key envelope is unreadable.");

            var sql = _protector.Unprotect(
                Convert.FromBase64String(persisted.WrappedSqlCipherKeyBase64),
                SqlCipherScope);
            var attachment = _protector.Unprotect(
                Convert.FromBase64String(persisted.WrappedAttachmentKeyBase64),
                AttachmentScope);
            var timeHmac = _protector.Unprotect(
                Convert.FromBase64String(persisted.WrappedTimeHmacKeyBase64),
                TimeHmacScope);

            // All three unwrapped buffers are wiped before the throw, so a bad envelope leaves no
            // key bytes behind in memory.
            if (sql.Length != 32 || attachment.Length != 32 || timeHmac.Length != 32)
            {
                CryptographicOperations.ZeroMemory(sql);
                CryptographicOperations.ZeroMemory(attachment);
                CryptographicOperations.ZeroMemory(timeHmac);
                throw new CryptographicException("Unwrapped station keys have unexpected lengths.");
            }

            return new StationUnwrappedKeySet(sql, attachment, timeHmac);
        }

        // This branch runs only when no envelope file exists, so new random keys replace nothing.
        var sqlCipherKey = RandomNumberGenerator.GetBytes(32);
        var attachmentKey = RandomNumberGenerator.GetBytes(32);
        var timeKey = RandomNumberGenerator.GetBytes(32);

        // FormatVersion is written as 1. The load path reads only the three wrapped strings.
        var envelope = new PersistedWrappedKeyEnvelope(
            1,
            Convert.ToBase64String(_protector.Protect(sqlCipherKey, SqlCipherScope)),
            Convert.ToBase64String(_protector.Protect(attachmentKey, AttachmentScope)),
            Convert.ToBase64String(_protector.Protect(timeKey, TimeHmacScope)));

        // The envelope path is only ever replaced by a fully written file from this call, never by
        // a partial one.
        var tempPath = _keyEnvelopePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(envelope), Encoding.UTF8);
        File.Move(tempPath, _keyEnvelopePath, overwrite: true);

        return new StationUnwrappedKeySet(sqlCipherKey, attachmentKey, timeKey);
    }

    public StationIsolatedDatabaseKeys LoadOrCreateIsolatedDatabaseKeys()
    {
        // The returned set is owned here. Its arrays are zeroed in the finally block below,
        // whether derivation succeeds or throws.
        var master = LoadOrCreateKeys();
        try
        {
            // All five database keys come from the single SQLCipher root key. Only the purpose
            // string makes them differ.
            var stationKey = DeriveDatabaseKey(master.SqlCipherKey, "station.db");
            var snapshotKey = DeriveDatabaseKey(master.SqlCipherKey, "snapshot.db");
            var opsKey = DeriveDatabaseKey(master.SqlCipherKey, "operations.db");
            var leaseKey = DeriveDatabaseKey(master.SqlCipherKey, "lease.db");
            var timeKey = DeriveDatabaseKey(master.SqlCipherKey, "time.db");
            // Both HMAC subkeys come from the trusted-time root key, with different purpose
            // strings.
            var trustedTimeHmac = DeriveHmacSubKey(master.TrustedTimeHmacKey, "trusted-time-v1");
            var leaseIntegrityHmac = DeriveHmacSubKey(master.TrustedTimeHmacKey, "lease-integrity-v1");

            return new StationIsolatedDatabaseKeys(
                stationKey,
                snapshotKey,
                opsKey,
                leaseKey,
                timeKey,
                trustedTimeHmac,
                leaseIntegrityHmac,
                master.AttachmentAesGcmKey.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(master.SqlCipherKey);
            CryptographicOperations.ZeroMemory(master.AttachmentAesGcmKey);
            CryptographicOperations.ZeroMemory(master.TrustedTimeHmacKey);
        }
    }

    /// <summary>
    /// Resolves the ECDSA P-256 public key used to verify <c>StationLeaseV1</c> artifacts on this station.
    /// The built-in public key is used unless the override is allowed or the host is a development or test environment.
    /// </summary>
    /// <param name="configuredPublicKeyPem">
    /// When overrides apply and this value is non-empty, it is validated, persisted in protected form and used.
    /// </param>
    /// <param name="allowNonProductionOverride">
    /// When true, a configured or previously persisted PEM is honored regardless of the host environment.
    /// </param>
    public string LoadOrCreateLeaseSigningPublicKeyPem(string? configuredPublicKeyPem = null, bool allowNonProductionOverride = false)
    {
        // The override flag and the development or test check both enable the configured and
        // stored PEM paths. On any other host, execution goes straight to the built-in key.
        var devHost = allowNonProductionOverride || EmbeddedProductionRootPublicKey.IsDevelopmentOrTestEnvironment();
        if (devHost && !string.IsNullOrWhiteSpace(configuredPublicKeyPem))
        {
            // A PEM given on one line with literal backslash-n pairs becomes multi-line here.
            // Validation runs before persistence, so an invalid PEM throws and nothing is written.
            var trimmed = configuredPublicKeyPem.Trim().Replace("\\n", "\n", StringComparison.Ordinal);
            StationLeaseEcdsaCrypto.ValidatePublicKeyOnlyPem(trimmed);
            PersistProtectedLeasePublicKey(trimmed);
            return trimmed;
        }

        if (devHost && File.Exists(_leasePublicKeyEnvelopePath))
        {
            // The stored file is base64 text of the protected bytes. The plaintext buffer is
            // zeroed once it has been decoded to a string.
            var protectedPem = Convert.FromBase64String(File.ReadAllText(_leasePublicKeyEnvelopePath, Encoding.UTF8).Trim());
            var plain = _protector.Unprotect(protectedPem, LeasePubKeyScope);
            var pem = Encoding.UTF8.GetString(plain).Trim();
            CryptographicOperations.ZeroMemory(plain);
            // A blank stored PEM falls through to the built-in key, which then overwrites the
            // stored file.
            if (!string.IsNullOrWhiteSpace(pem))
            {
                StationLeaseEcdsaCrypto.ValidatePublicKeyOnlyPem(pem);
                return pem;
            }
        }

        var builtIn = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/esWBLQl4+priarMkkRBBANcQPsq\nG4YoLXXOIb85XTTovtpbOeuKA1g3PDiBaAbdF277fpm0KyqtTXSVM2TbUQ==\n-----END PUBLIC KEY-----";
        StationLeaseEcdsaCrypto.ValidatePublicKeyOnlyPem(builtIn);
        // Every call that reaches this fallback rewrites the protected lease key file with the
        // built-in PEM.
        PersistProtectedLeasePublicKey(builtIn);
        return builtIn;
    }

    private void PersistProtectedLeasePublicKey(string publicKeyPem)
    {
        // The same write pattern as the key envelope: protect, write a temporary file, then move
        // over the target.
        var protected_ = _protector.Protect(Encoding.UTF8.GetBytes(publicKeyPem), LeasePubKeyScope);
        var tempPath = _leasePublicKeyEnvelopePath + ".tmp";
        File.WriteAllText(tempPath, Convert.ToBase64String(protected_), Encoding.UTF8);
        File.Move(tempPath, _leasePublicKeyEnvelopePath, overwrite: true);
    }

    /// <summary>Operator reset: removes the wrapped key envelope and the protected lease public key so the next load creates fresh random keys.</summary>
    public void DeleteWrappedKeyEnvelope()
    {
        // Each file is deleted only if it is present, so repeated calls do nothing more. After
        // this, the random root keys are gone and earlier derived keys cannot be derived again
        // here.
        if (File.Exists(_keyEnvelopePath))
        {
            File.Delete(_keyEnvelopePath);
        }

        if (File.Exists(_leasePublicKeyEnvelopePath))
        {
            File.Delete(_leasePublicKeyEnvelopePath);
        }
    }

    /// <summary>
    /// Property names are taken from these parameter names in the JSON, so renaming one changes
    /// which stored field is read.
    /// </summary>
    private sealed record PersistedWrappedKeyEnvelope(
        int FormatVersion,
        string WrappedSqlCipherKeyBase64,
        string WrappedAttachmentKeyBase64,
        string WrappedTimeHmacKeyBase64);
}
