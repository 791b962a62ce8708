using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Dratelin.Desktop.Runtime.Storage;
using Dratelin.Rules;

namespace Dratelin.Desktop.Runtime.Time;

/// <summary>
/// Keeps the station's anti-rollback time chain in its own encrypted time.db. Each start verifies
/// every stored record (hash, link, HMAC tag and transition) and appends the observed time unless the
/// clock went backwards, so moving the system clock back between runs is caught. Within a run the
/// trusted "now" advances from the last record by monotonic time only, so changing the system clock
/// while the station runs does not move it.
/// </summary>
public sealed class TrustedTimeTracker : IDisposable
{
    private const string BrokenChainReasonAr = "تعذر التحقق من سلامة سجل التوقيت المحلي للمحطة (سجل معدل أو تالف)؛ تم إيقاف الكتابة لحين التحقق من التوقيت عبر الإنترنت.";

    private readonly string _databaseFilePath;
    private readonly byte[] _sqlCipherKey;
    private readonly byte[] _hmacKey;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// One session id per tracker instance, so monotonic ticks are compared only between records of
    /// the same run.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("D");

    private SqliteConnection? _activeConnection;
    private long _anchorTimestamp;
    private bool _disposed;

    public TrustedTimeTracker(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey, ReadOnlySpan<byte> hmacKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        if (sqlCipherKey.Length != 32)
        {
            throw new ArgumentException("SQLCipher key must be exactly 32 bytes.", nameof(sqlCipherKey));
        }

        if (hmacKey.Length < 32)
        {
            throw new ArgumentException("Trusted time HMAC key must be at least 32 bytes.", nameof(hmacKey));
        }

        _databaseFilePath = Path.GetFullPath(databaseFilePath);
        // Both keys are copied, so Dispose can zero these copies without touching the caller's
        // buffers.
        _sqlCipherKey = sqlCipherKey.ToArray();
        _hmacKey = hmacKey.ToArray();
    }

    /// <summary>
    /// The newest verified record: the one appended at start, or after a rollback the last good
    /// one, which callers use as a floor for "now". Null before start or when the chain is broken.
    /// </summary>
    public TrustedTimeRecord? LatestRecord { get; private set; }

    public bool IsTimeTrusted { get; private set; }

    public bool RollbackDetected { get; private set; }

    public string? FailureReason { get; private set; }

    /// <summary>
    /// Verifies the stored chain and appends <paramref name="observedUtcNow"/> to it. A broken
    /// chain or a clock behind the last record leaves time untrusted and appends nothing, so the
    /// next start is judged against the same last good record.
    /// </summary>
    public async Task InitializeAsync(DateTimeOffset observedUtcNow, CancellationToken ct = default)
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
    CREATE TABLE IF NOT EXISTS trusted_time_chain (
        sequence_index INTEGER PRIMARY KEY,
        recorded_at_utc TEXT NOT NULL,
        monotonic_ticks INTEGER NOT NULL,
        session_id TEXT NOT NULL,
        previous_hash TEXT NOT NULL,
        current_hash TEXT NOT NULL,
        hmac_tag TEXT NOT NULL
    );
    """;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            var (chainIntact, lastGood) = await VerifyStoredChainAsync(conn, ct).ConfigureAwait(false);
            if (!chainIntact)
            {
                SetUntrusted(latest: null, BrokenChainReasonAr);
                return;
            }

            var observedUtc = observedUtcNow.ToUniversalTime();
            var monotonicTicks = GetCurrentMonotonicElapsedTicks();
            if (lastGood is not null
                && !LeaseAndQuotaRules.ValidateTimeChainTransition(lastGood, observedUtc, monotonicTicks, _sessionId, out var rollbackReason))
            {
                SetUntrusted(lastGood, rollbackReason);
                return;
            }

            var sequenceIndex = lastGood is null ? 1L : checked(lastGood.SequenceIndex + 1);
            var previousHash = lastGood?.CurrentHash ?? TrustedTimeEvaluator.GenesisPreviousHash;
            var currentHash = LeaseAndQuotaRules.ComputeTimeChainHash(sequenceIndex, observedUtc, monotonicTicks, _sessionId, previousHash);
            var record = new TrustedTimeRecord(sequenceIndex, observedUtc, monotonicTicks, _sessionId, previousHash, currentHash);

            await using (var insert = conn.CreateCommand())
            {
                insert.CommandText = """
    INSERT INTO trusted_time_chain (sequence_index, recorded_at_utc, monotonic_ticks, session_id, previous_hash, current_hash, hmac_tag)
    VALUES ($seq, $recorded, $mono, $session, $prev, $hash, $tag);
    """;
                insert.Parameters.AddWithValue("$seq", record.SequenceIndex);
                insert.Parameters.AddWithValue("$recorded", record.RecordedAtUtc.ToString("O", CultureInfo.InvariantCulture));
                insert.Parameters.AddWithValue("$mono", record.MonotonicTicks);
                insert.Parameters.AddWithValue("$session", record.SessionId);
                insert.Parameters.AddWithValue("$prev", record.PreviousHash);
                insert.Parameters.AddWithValue("$hash", record.CurrentHash);
                insert.Parameters.AddWithValue("$tag", ComputeTag(record.CurrentHash));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The anchor is taken with the record, so trusted "now" starts at the recorded instant
            // and advances by elapsed monotonic time from here.
            _anchorTimestamp = Stopwatch.GetTimestamp();
            LatestRecord = record;
            FailureReason = null;
            RollbackDetected = false;
            IsTimeTrusted = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The last record's instant plus the monotonic time elapsed since it was taken; null when time
    /// is not trusted, so callers fall back to <see cref="LatestRecord"/> or lock.
    /// </summary>
    public DateTimeOffset? GetTrustedUtcNow()
    {
        var latest = LatestRecord;
        if (!IsTimeTrusted || latest is null)
        {
            return null;
        }

        return latest.RecordedAtUtc + Stopwatch.GetElapsedTime(_anchorTimestamp);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Taking the gate makes disposal wait for a start that is still writing.
        _gate.Wait();
        try
        {
            _activeConnection?.Close();
            _activeConnection?.Dispose();
            _activeConnection = null;
            CryptographicOperations.ZeroMemory(_sqlCipherKey);
            CryptographicOperations.ZeroMemory(_hmacKey);
            _disposed = true;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    /// <summary>
    /// Walks the chain in sequence order. Every record must carry its own hash and a valid tag,
    /// link to the record before it with the next index, and pass the transition rule against it;
    /// the first failure marks the whole chain broken.
    /// </summary>
    private async Task<(bool Intact, TrustedTimeRecord? Last)> VerifyStoredChainAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
    SELECT sequence_index, recorded_at_utc, monotonic_ticks, session_id, previous_hash, current_hash, hmac_tag
    FROM trusted_time_chain ORDER BY sequence_index;
    """;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        TrustedTimeRecord? previous = null;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            if (!DateTimeOffset.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recordedAtUtc))
            {
                return (false, null);
            }

            var record = new TrustedTimeRecord(
                reader.GetInt64(0),
                recordedAtUtc.ToUniversalTime(),
                reader.GetInt64(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5));
            var expectedIndex = previous is null ? 1L : previous.SequenceIndex + 1;
            var expectedPrevious = previous?.CurrentHash ?? TrustedTimeEvaluator.GenesisPreviousHash;
            var expectedHash = LeaseAndQuotaRules.ComputeTimeChainHash(
                record.SequenceIndex, record.RecordedAtUtc, record.MonotonicTicks, record.SessionId, record.PreviousHash);

            if (record.SequenceIndex != expectedIndex
                || !string.Equals(record.PreviousHash, expectedPrevious, StringComparison.Ordinal)
                || !string.Equals(record.CurrentHash, expectedHash, StringComparison.Ordinal)
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(ComputeTag(record.CurrentHash)),
                    Encoding.ASCII.GetBytes(reader.GetString(6)))
                || (previous is not null
                    && !LeaseAndQuotaRules.ValidateTimeChainTransition(previous, record.RecordedAtUtc, record.MonotonicTicks, record.SessionId, out _)))
            {
                return (false, null);
            }

            previous = record;
        }

        return (true, previous);
    }

    private void SetUntrusted(TrustedTimeRecord? latest, string? reasonAr)
    {
        LatestRecord = latest;
        FailureReason = reasonAr ?? BrokenChainReasonAr;
        RollbackDetected = true;
        IsTimeTrusted = false;
    }

    /// <summary>
    /// The tag signs the hex text of the record hash, which already covers every field and the link
    /// to the previous record; without the key an edited row cannot be given a matching tag.
    /// </summary>
    private string ComputeTag(string currentHash)
    {
        return Convert.ToHexString(HMACSHA256.HashData(_hmacKey, Encoding.UTF8.GetBytes(currentHash)));
    }

    private SqliteConnection EnsureOpenConnection()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_activeConnection is { State: ConnectionState.Open })
        {
            return _activeConnection;
        }

        _activeConnection?.Dispose();
        // FULL sync makes an appended record durable before the station starts writing on
        // the strength of it.
        _activeConnection = EncryptedSqliteConnection.Open(_databaseFilePath, _sqlCipherKey, "PRAGMA cipher_compatibility = 4; PRAGMA journal_mode = WAL; PRAGMA synchronous = FULL;");
        return _activeConnection;
    }

    private static long GetCurrentMonotonicElapsedTicks()
    {
        // Stopwatch ticks converted to TimeSpan ticks (100 ns); the double keeps the multiply from
        // overflowing long.
        return (long)((Stopwatch.GetTimestamp() * (double)TimeSpan.TicksPerSecond) / Stopwatch.Frequency);
    }
}
