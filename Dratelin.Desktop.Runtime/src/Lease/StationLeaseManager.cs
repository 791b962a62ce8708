using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dratelin.Contracts.Stations;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Desktop.Runtime.Time;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Lease;

/// <summary>
/// Holds the station's signed lease, its authorisation to write offline until the subscription and
/// lease cutoffs. A lease is accepted only when its signature verifies over the canonical V2 payload
/// rebuilt here against the configured public key; nothing in the station signs. The accepted lease
/// and its consumed cash window live in the encrypted lease.db under an HMAC over the row, so a row
/// edited outside this class is refused at load and the station stays locked.
/// </summary>
public sealed class StationLeaseManager : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private const string ReprintActionCode = "DOC.REPRINT";
    private const string NoActiveLeaseAr = "لا يوجد عقد تفويض محطة نشط؛ يرجى الاتصال بالسحابة لتجديد التفويض.";

    private readonly string _databaseFilePath;
    private readonly byte[] _sqlCipherKey;
    private readonly byte[] _leaseIntegrityHmacKey;
    private readonly TrustedTimeTracker _timeTracker;
    private readonly string _leaseSigningPublicKeyPem;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SqliteConnection? _activeConnection;
    private bool _disposed;

    public StationLeaseManager(
        string databaseFilePath,
        ReadOnlySpan<byte> sqlCipherKey,
        ReadOnlySpan<byte> leaseIntegrityHmacKey,
        TrustedTimeTracker timeTracker,
        string leaseSigningPublicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        ArgumentNullException.ThrowIfNull(timeTracker);
        ArgumentException.ThrowIfNullOrWhiteSpace(leaseSigningPublicKeyPem);
        if (sqlCipherKey.Length != 32)
        {
            throw new ArgumentException("SQLCipher key must be exactly 32 bytes.", nameof(sqlCipherKey));
        }

        if (leaseIntegrityHmacKey.Length < 32)
        {
            throw new ArgumentException("Lease integrity HMAC key must be at least 32 bytes.", nameof(leaseIntegrityHmacKey));
        }

        _databaseFilePath = Path.GetFullPath(databaseFilePath);
        // Both keys are copied, so Dispose can zero these copies without touching the caller's
        // buffers.
        _sqlCipherKey = sqlCipherKey.ToArray();
        _leaseIntegrityHmacKey = leaseIntegrityHmacKey.ToArray();
        _timeTracker = timeTracker;
        _leaseSigningPublicKeyPem = leaseSigningPublicKeyPem;
    }

    /// <summary>
    /// The accepted lease, with the cash consumed under it so far; null before start, when none was
    /// ever accepted, or when the stored row failed its integrity check.
    /// </summary>
    public LocalLeaseRecord? ActiveLease { get; private set; }

    /// <summary>
    /// Creates the tables and loads the stored lease. A row whose HMAC does not match is ignored,
    /// leaving no active lease until a correctly signed one is applied.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(_databaseFilePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var conn = EnsureOpenConnection();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
    CREATE TABLE IF NOT EXISTS station_lease (
        id INTEGER PRIMARY KEY CHECK (id = 1),
        lease_id TEXT NOT NULL,
        lease_json TEXT NOT NULL,
        row_hmac TEXT NOT NULL,
        updated_at_utc TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS lease_reprint_audit (
        audit_id TEXT PRIMARY KEY,
        lease_id TEXT NOT NULL,
        voucher_id TEXT NOT NULL,
        voucher_number TEXT NOT NULL,
        requested_by_user_id TEXT NOT NULL,
        reason TEXT NOT NULL,
        recorded_at_utc TEXT NOT NULL
    );
    """;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            ActiveLease = null;
            await using (var select = conn.CreateCommand())
            {
                select.CommandText = "SELECT lease_id, lease_json, row_hmac FROM station_lease WHERE id = 1;";
                await using var reader = await select.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    var leaseId = reader.GetString(0);
                    var json = reader.GetString(1);
                    if (CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(ComputeRowHmac(leaseId, json)),
                            Encoding.ASCII.GetBytes(reader.GetString(2))))
                    {
                        ActiveLease = JsonSerializer.Deserialize<LocalLeaseRecord>(json, JsonOptions);
                    }
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// No lease means Locked. Otherwise the signed cutoffs are judged at the given trusted time,
    /// with the tracker's trust and a signed revoked status locking first.
    /// </summary>
    public LeaseOperationalStatus EvaluateStatus(DateTimeOffset trustedUtcNow)
    {
        var lease = ActiveLease;
        if (lease is null)
        {
            return LeaseOperationalStatus.Locked;
        }

        var isRevoked = Enum.TryParse<LeaseOperationalStatus>(lease.Status, ignoreCase: true, out var signedStatus)
            && signedStatus == LeaseOperationalStatus.SecurityRevokedLocked;
        return LeaseAndQuotaRules.EvaluateLeaseOperationalStatus(
            trustedUtcNow,
            lease.WritingCutoffUtc,
            lease.ReadCutoffUtc,
            isRevoked,
            isSuspended: false,
            _timeTracker.IsTimeTrusted);
    }

    /// <summary>
    /// Admits a cash amount against the lease's per-order and window caps while writing is allowed,
    /// and persists the grown window before answering, so a restart cannot reopen spent headroom.
    /// </summary>
    public bool TryConsumeCash(long amountMinor, DateTimeOffset trustedUtcNow, out string? errorMessageAr)
    {
        _gate.Wait();
        try
        {
            var lease = ActiveLease;
            if (lease is null)
            {
                errorMessageAr = NoActiveLeaseAr;
                return false;
            }

            var status = EvaluateStatus(trustedUtcNow);
            if (status != LeaseOperationalStatus.Active)
            {
                errorMessageAr = LeaseAndQuotaRules.GetLocalizedLockReason(status);
                return false;
            }

            if (!LeaseAndQuotaRules.ValidateCashLimits(amountMinor, lease.ConsumedCashWindowMinor, lease.MaxCashPerOrderMinor, lease.MaxCashWindowMinor, out errorMessageAr))
            {
                return false;
            }

            if (amountMinor > 0)
            {
                var updated = lease with { ConsumedCashWindowMinor = checked(lease.ConsumedCashWindowMinor + amountMinor) };
                SaveLeaseUnlocked(EnsureOpenConnection(), updated);
                ActiveLease = updated;
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Verifies the lease's signature over the canonical V2 payload rebuilt from its fields, then
    /// refuses a lease for another station or tenant than the active one, an older policy version,
    /// or one issued before the active lease. Re-applying the active lease keeps the larger consumed
    /// window, so a replay cannot reset spent cash.
    /// </summary>
    public async Task<bool> ApplyLeaseAsync(StationLeaseContract lease, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // The canonical builder trims these strings, so a lease missing any of them cannot be
        // rebuilt and is refused like a bad signature.
        if (string.IsNullOrWhiteSpace(lease.Signature) || lease.StationEpoch is null || lease.LeaseKind is null || lease.KeyId is null)
        {
            return false;
        }

        var canonicalPayload = LeaseAndQuotaRules.BuildCanonicalLeasePayloadV2(
            lease.LeaseId, lease.TenantId, lease.BranchId, lease.StationId, lease.StationEpoch, lease.LeaseKind, lease.KeyId,
            lease.PolicyVersion, lease.IssuedAtUtc, lease.SubscriptionEndsAtUtc, lease.OfflineLeaseExpiresAtUtc,
            lease.WritingCutoffUtc, lease.ReadCutoffUtc, lease.MaxCashPerOrderMinor, lease.MaxCashWindowMinor,
            lease.AllowedActions, lease.WorkerId, lease.OperationalStatus, lease.AllocatedStockQuantity);
        if (!VerifySignature(canonicalPayload, lease.Signature))
        {
            return false;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = ActiveLease;
            if (current is not null
                && (lease.StationId != current.StationId
                    || lease.TenantId != current.TenantId
                    || lease.PolicyVersion < current.PolicyVersion
                    || (lease.LeaseId != current.LeaseId && lease.IssuedAtUtc < current.IssuedAtUtc)))
            {
                return false;
            }

            var consumedMinor = current is not null && current.LeaseId == lease.LeaseId
                ? Math.Max(current.ConsumedCashWindowMinor, lease.ConsumedCashWindowMinor)
                : Math.Max(0L, lease.ConsumedCashWindowMinor);
            var record = new LocalLeaseRecord(
                lease.LeaseId,
                lease.StationId,
                lease.TenantId,
                lease.BranchId,
                lease.StationEpoch,
                lease.LeaseKind,
                lease.KeyId,
                lease.PolicyVersion,
                lease.IssuedAtUtc,
                lease.SubscriptionEndsAtUtc,
                lease.OfflineLeaseExpiresAtUtc,
                lease.WritingCutoffUtc,
                lease.ReadCutoffUtc,
                lease.MaxCashPerOrderMinor,
                lease.MaxCashWindowMinor,
                consumedMinor,
                lease.AllowedActions ?? Array.Empty<string>(),
                lease.Signature,
                canonicalPayload,
                string.IsNullOrWhiteSpace(lease.OperationalStatus) ? LeaseOperationalStatus.WritingAllowed.ToString() : lease.OperationalStatus.Trim(),
                lease.WorkerId,
                lease.AllocatedStockQuantity);

            SaveLeaseUnlocked(EnsureOpenConnection(), record);
            ActiveLease = record;
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores an audit row for a reprint when the lease's status and allowed actions permit
    /// DOC.REPRINT at the given trusted time (also in the read-only grace); otherwise refuses and
    /// stores nothing.
    /// </summary>
    public async Task<bool> RecordReprintAuditAsync(
        Guid voucherId,
        string voucherNumber,
        Guid requestedByUserId,
        string reason,
        DateTimeOffset trustedUtcNow,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lease = ActiveLease;
            if (lease is null || !LeaseAndQuotaRules.CanPerformAction(EvaluateStatus(trustedUtcNow), ReprintActionCode, lease.AllowedActions))
            {
                return false;
            }

            await using var cmd = EnsureOpenConnection().CreateCommand();
            cmd.CommandText = """
    INSERT INTO lease_reprint_audit (audit_id, lease_id, voucher_id, voucher_number, requested_by_user_id, reason, recorded_at_utc)
    VALUES ($aid, $lid, $vid, $vnum, $uid, $reason, $at);
    """;
            cmd.Parameters.AddWithValue("$aid", Guid.NewGuid().ToString("D"));
            cmd.Parameters.AddWithValue("$lid", lease.LeaseId.ToString("D"));
            cmd.Parameters.AddWithValue("$vid", voucherId.ToString("D"));
            cmd.Parameters.AddWithValue("$vnum", voucherNumber ?? string.Empty);
            cmd.Parameters.AddWithValue("$uid", requestedByUserId.ToString("D"));
            cmd.Parameters.AddWithValue("$reason", reason ?? string.Empty);
            cmd.Parameters.AddWithValue("$at", trustedUtcNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Taking the gate makes disposal wait for a write still in flight.
        _gate.Wait();
        try
        {
            _activeConnection?.Close();
            _activeConnection?.Dispose();
            _activeConnection = null;
            CryptographicOperations.ZeroMemory(_sqlCipherKey);
            CryptographicOperations.ZeroMemory(_leaseIntegrityHmacKey);
            _disposed = true;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    /// <summary>
    /// A malformed signature or key is a refusal, not a crash of the bridge call that applied it.
    /// </summary>
    private bool VerifySignature(string canonicalPayload, string signatureBase64)
    {
        try
        {
            return LeaseAndQuotaRules.VerifyLeaseSignature(canonicalPayload, signatureBase64, _leaseSigningPublicKeyPem);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    private void SaveLeaseUnlocked(SqliteConnection conn, LocalLeaseRecord record)
    {
        var leaseId = record.LeaseId.ToString("D");
        var json = JsonSerializer.Serialize(record, JsonOptions);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
    INSERT INTO station_lease (id, lease_id, lease_json, row_hmac, updated_at_utc)
    VALUES (1, $lid, $json, $hmac, $now)
    ON CONFLICT(id) DO UPDATE SET
        lease_id = excluded.lease_id,
        lease_json = excluded.lease_json,
        row_hmac = excluded.row_hmac,
        updated_at_utc = excluded.updated_at_utc;
    """;
        cmd.Parameters.AddWithValue("$lid", leaseId);
        cmd.Parameters.AddWithValue("$json", json);
        cmd.Parameters.AddWithValue("$hmac", ComputeRowHmac(leaseId, json));
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The HMAC covers the lease id and the whole stored record, consumed window included.
    /// </summary>
    private string ComputeRowHmac(string leaseId, string leaseJson)
    {
        return Convert.ToHexString(HMACSHA256.HashData(_leaseIntegrityHmacKey, Encoding.UTF8.GetBytes(leaseId + "|" + leaseJson)));
    }

    private SqliteConnection EnsureOpenConnection()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_activeConnection is { State: ConnectionState.Open })
        {
            return _activeConnection;
        }

        _activeConnection?.Dispose();
        // FULL sync makes a consumed cash window durable before the sale it admitted proceeds.
        _activeConnection = EncryptedSqliteConnection.Open(_databaseFilePath, _sqlCipherKey, "PRAGMA cipher_compatibility = 4; PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL;");
        return _activeConnection;
    }
}
