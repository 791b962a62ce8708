/*
 * Keeps a workstation's repair-intake data in one encrypted SQLite file and serves it to the
 * desktop workspace as shell state, order searches, preferences, a pending sync queue and print
 * audit rows. Every public method first takes the one-slot semaphore, then calls
 * EnsureOpenConnection, which opens, keys and configures the single shared connection and creates
 * the schema and seed rows on first use. The private methods whose names end in Unlocked assume
 * the caller already holds that semaphore. Before opening the shell and before saving an intake,
 * the current clock reading is checked against the stored trusted-time chain and the lease policy,
 * and the result decides whether new writes are allowed. Intake saves allocate a per-branch
 * voucher number and write the order and its queue entry in one transaction.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dratelin.Contracts.Desktop;
using Dratelin.Contracts.Workspace;
using Dratelin.Rules;
using SQLitePCL;

namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// Local desktop persistence: SQLCipher-encrypted SQLite with WAL, schema version bookkeeping, a
/// per-branch voucher sequence allocator, an append-only trusted-time chain, and a crash-safe
/// intake-save path that atomically writes the synced-copy row, the sync-queue row, and the reserved
/// voucher reference together inside one SQLite transaction — so a simulated failure mid-save rolls all of
/// them back and never leaves an orphaned partial record ("One voucher, one truth").
/// </summary>
/// <remarks>
/// Tenant data lives only inside the encrypted SQLite file; the 32-byte SQLCipher key and the trusted-time
/// HMAC key (at least 32 bytes) are copied into this object and zeroed when it is disposed.
/// </remarks>
public sealed class SqlCipherSpikeWorkspaceStore : IDisposable
{
    /// <summary>
    /// Written into spike_schema_meta only when that table is empty, so changing it does not alter
    /// a database that already exists.
    /// </summary>
    public const int CurrentSpikeSchemaVersion = 1;

    /// <summary>
    /// Runs the SQLitePCL bundle initialisation at most once per process. Lazy's default
    /// thread-safe mode makes sure concurrent constructors do not run it twice, and it must run
    /// before any SqliteConnection is created.
    /// </summary>
    private static readonly Lazy<bool> SqlCipherInitialized = new(() =>
    {
        Batteries_V2.Init();
        return true;
    });

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, for both the stored
    /// preferences and the queued request payloads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _databaseFilePath;
    private readonly byte[] _sqlCipherKey;
    private readonly byte[] _timeHmacKey;
    private readonly SpikeStationSeedOptions _options;
    private readonly IDiskSpaceProbe _diskSpaceProbe;
    /// <summary>
    /// A one-slot semaphore that lets only one operation at a time use the shared connection. It is
    /// not re-entrant, so a method that holds it must not await another public method of this
    /// class.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first EnsureOpenConnection, and reset to null by CloseConnectionUnlocked.
    /// </summary>
    private SqliteConnection? _activeConnection;
    /// <summary>
    /// The default clock lambda reads this field each time it is called, not a copy taken at
    /// construction.
    /// </summary>
    private Guid _bootSessionId;
    private StationLeasePolicySnapshot _leasePolicySnapshot;
    /// <summary>
    /// Returns the boot session, the wall-clock reading and the monotonic ticks that the
    /// trusted-time chain is checked against. It can be replaced through ConfigureSimulationHooks.
    /// </summary>
    private Func<(Guid BootSessionId, DateTimeOffset ObservedUtc, long MonotonicElapsedTicks)>? _clockProvider;
    /// <summary>
    /// When set, this runs inside the intake transaction after both inserts and before COMMIT, so
    /// an exception it throws forces the rollback path.
    /// </summary>
    private Action? _beforeCommitFaultHook;
    private bool _disposed;

    /// <summary>
    /// Validates the path and the key lengths, copies both keys into private arrays, and chooses
    /// defaults for the seed options, the disk probe, the clock and the lease. The constructor does
    /// no database I/O, so a wrong key or a damaged file only shows up on the first call that opens
    /// the connection.
    /// </summary>
    public SqlCipherSpikeWorkspaceStore(
        string databaseFilePath,
        ReadOnlySpan<byte> sqlCipherKey,
        ReadOnlySpan<byte> timeHmacKey,
        SpikeStationSeedOptions? options = null,
        IDiskSpaceProbe? diskSpaceProbe = null,
        StationLeasePolicySnapshot? initialLeasePolicy = null,
        Func<(Guid BootSessionId, DateTimeOffset ObservedUtc, long MonotonicElapsedTicks)>? clockProvider = null)
    {
        // Reading the value forces the one-time native initialisation before any connection can be
        // built.
        _ = SqlCipherInitialized.Value;

        if (string.IsNullOrWhiteSpace(databaseFilePath))
        {
            throw new ArgumentException("Database file path is required.", nameof(databaseFilePath));
        }

        if (sqlCipherKey.Length != 32)
        {
            throw new ArgumentException("SQLCipher key must be 32 bytes.", nameof(sqlCipherKey));
        }

        if (timeHmacKey.Length < 32)
        {
            throw new ArgumentException("Trusted time HMAC key must be at least 32 bytes.", nameof(timeHmacKey));
        }

        // The path is made absolute so that the -wal and -shm names and the directory given to the
        // disk probe all refer to the same location, whatever the working directory is.
        _databaseFilePath = Path.GetFullPath(databaseFilePath);
        // The parent directory is created up front, because SQLite creates the database file but
        // not missing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(_databaseFilePath)
            ?? throw new ArgumentException("Database file path must contain a parent directory.", nameof(databaseFilePath)));

        // ToArray copies the caller's spans, so the caller can clear its own buffers and Dispose
        // can zero these copies without touching them.
        _sqlCipherKey = sqlCipherKey.ToArray();
        _timeHmacKey = timeHmacKey.ToArray();
        _options = options ?? SpikeStationSeedOptions.CreateDefaultSynthetic();
        _diskSpaceProbe = diskSpaceProbe ?? new SystemDiskSpaceProbe();

        // Default clock: a fresh boot session backed by a monotonic elapsed-ticks source.
        _bootSessionId = Guid.NewGuid();
        // A single timestamp is taken so that every date in the default lease is offset from the
        // same instant.
        var nowUtc = DateTimeOffset.UtcNow;
        _clockProvider = clockProvider ?? (() =>
            (_bootSessionId, DateTimeOffset.UtcNow, GetCurrentMonotonicElapsedTicks()));

        // A synthetic, already online-validated lease used by default; simulations swap this for a
        // narrow or expired policy before running their cases.
        _leasePolicySnapshot = initialLeasePolicy ?? new StationLeasePolicySnapshot(
            nowUtc.AddDays(30),
            nowUtc,
            TimeSpan.FromHours(24),
            nowUtc.AddDays(7),
            nowUtc.AddHours(24),
            null);
    }

    /// <summary>
    /// The two paths that follow add the fixed suffixes SQLite uses for its write-ahead log and
    /// shared-memory files. ResetSpikeDataAsync deletes all three files.
    /// </summary>
    public string DatabaseFilePath => _databaseFilePath;

    public string WalFilePath => _databaseFilePath + "-wal";

    public string ShmFilePath => _databaseFilePath + "-shm";

    public SpikeStationSeedOptions Options => _options;

    /// <summary>
    /// Wires deterministic simulation controls used by the report-only local persistence spike: stepping
    /// the clock manually (including setting it backwards), hot-swapping the lease policy, and injecting
    /// a mid-save failure hook.
    /// </summary>
    public void ConfigureSimulationHooks(
        Func<(Guid BootSessionId, DateTimeOffset ObservedUtc, long MonotonicElapsedTicks)>? clockProvider = null,
        StationLeasePolicySnapshot? leasePolicy = null,
        Action? beforeCommitFaultHook = null)
    {
        if (clockProvider is not null)
        {
            _clockProvider = clockProvider;
        }

        if (leasePolicy is not null)
        {
            _leasePolicySnapshot = leasePolicy;
        }

        _beforeCommitFaultHook = beforeCommitFaultHook;
    }

    /// <summary>
    /// Opens the connection and, on a new file, creates the schema and seed rows, so a bad key or a
    /// damaged file is reported here and not on a later call.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureOpenConnection();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the text SQLite reports, normally "wal" after EnsureOpenConnection has switched the
    /// mode.
    /// </summary>
    public async Task<string> QueryJournalModeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode;";
            var result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return Convert.ToString(result, CultureInfo.InvariantCulture) ?? string.Empty;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This call is not read-only: when the evaluator accepts the clock reading, a new trusted-time
    /// entry is appended as a side effect.
    /// </summary>
    public async Task<StationWriteDecision> EvaluateWriteDecisionAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            return EvaluateAndPersistTimeUnlocked(connection);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Each count is read as a separate statement outside any transaction. The schema version comes
    /// from the single meta row and is 0 if that row is missing, because Convert.ToInt32 turns a
    /// null scalar into 0.
    /// </summary>
    public async Task<(int OrdersCount, int QueueCount, int SchemaVersion, string JournalMode)> GetCountsAndMetaAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            var ordersCount = ExecuteScalarInt(connection, "SELECT COUNT(*) FROM spike_orders;");
            var queueCount = ExecuteScalarInt(connection, "SELECT COUNT(*) FROM local_sync_queue;");
            var schemaVer = ExecuteScalarInt(connection, "SELECT schema_version FROM spike_schema_meta WHERE id = 1;");

            await using var jmCmd = connection.CreateCommand();
            jmCmd.CommandText = "PRAGMA journal_mode;";
            var jmObj = await jmCmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            var journalMode = Convert.ToString(jmObj, CultureInfo.InvariantCulture) ?? string.Empty;

            return (ordersCount, queueCount, schemaVer, journalMode);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Closes the connection, deletes the database, WAL and SHM files, and lets the reopen build a
    /// fresh schema, seed rows and genesis time entry. It then moves every branch sequence to the
    /// new epoch with its counter back at 0. For example, the default of 2 gives epoch 2 for both
    /// seeded branches.
    /// </summary>
    public async Task ResetSpikeDataAsync(int newStationEpoch = 2, CancellationToken cancellationToken = default)
    {
        // Zero or a negative epoch is rejected before the gate is taken, so nothing is deleted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(newStationEpoch);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The handle has to be released before the delete. Pooling is off, so closing really
            // frees the file.
            CloseConnectionUnlocked();
            foreach (var path in new[] { _databaseFilePath, WalFilePath, ShmFilePath })
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            // Reopening seeds the branch sequence rows with epoch 1. The UPDATE below then
            // overwrites that epoch.
            var connection = EnsureOpenConnection();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = @"UPDATE spike_branch_sequences
SET station_epoch = $epoch, last_issued_sequence = 0;";
            cmd.Parameters.AddWithValue("$epoch", newStationEpoch);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Waits for any operation in progress, checkpoints and closes the connection, and zeros both
    /// key copies. The semaphore is disposed afterwards, so later public calls fail with
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // A synchronous wait is used because Dispose cannot await.
        _gate.Wait();
        try
        {
            CloseConnectionUnlocked();
            CryptographicZero(_sqlCipherKey);
            CryptographicZero(_timeHmacKey);
            _disposed = true;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    private SqliteConnection EnsureOpenConnection()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_activeConnection is { State: ConnectionState.Open })
        {
            return _activeConnection;
        }

        // Releases a connection left in a state other than Open before it is replaced.
        _activeConnection?.Dispose();

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        try
        {
            // Convert.ToHexString turns the 32 key bytes into 64 uppercase hex digits for the
            // raw-key form x'…'.
            var keyHex = Convert.ToHexString(_sqlCipherKey);
            // SQLCipher PRAGMA key must be the very first statement on the connection.
            using (var keyCmd = connection.CreateCommand())
            {
                keyCmd.CommandText = "PRAGMA key = \"x'" + keyHex + "'\";";
                keyCmd.ExecuteNonQuery();
            }

            // With the cipher settings fixed at version 4, the file can only be read by a
            // connection opened with the same settings.
            ExecuteNonQuery(connection, "PRAGMA cipher_compatibility = 4;");
            // WAL lets readers run alongside a writer and keeps committed data in the -wal file
            // until a checkpoint.
            ExecuteNonQuery(connection, "PRAGMA journal_mode = WAL;");
            // FULL syncs the log at each commit, so a committed intake survives a power loss.
            ExecuteNonQuery(connection, "PRAGMA synchronous = FULL;");
            // SQLite enforces foreign keys only when each connection turns them on. Without this,
            // a queue row could point at a missing order.
            ExecuteNonQuery(connection, "PRAGMA foreign_keys = ON;");

            // Runs on every fresh open. Each step is idempotent, so an existing database is left
            // as it is.
            EnsureSchemaAndSeedUnlocked(connection);

            _activeConnection = connection;
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates any missing tables, then seeds each singleton or seed table only when it is empty.
    /// Reopening a populated file therefore changes no rows.
    /// </summary>
    private void EnsureSchemaAndSeedUnlocked(SqliteConnection conn)
    {
        ExecuteNonQuery(conn, @"CREATE TABLE IF NOT EXISTS spike_schema_meta (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    schema_version INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS spike_station_state (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    selected_branch_id TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS spike_branch_sequences (
    branch_number INTEGER PRIMARY KEY,
    station_number INTEGER NOT NULL,
    station_epoch INTEGER NOT NULL,
    range_start INTEGER NOT NULL,
    range_end INTEGER NOT NULL,
    last_issued_sequence INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS spike_orders (
    order_id TEXT PRIMARY KEY,
    tenant_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    order_number TEXT NOT NULL UNIQUE,
    customer_name TEXT NOT NULL,
    customer_phone TEXT NOT NULL,
    problem_description TEXT NOT NULL,
    device_serial TEXT NULL,
    workflow_status_code TEXT NOT NULL,
    quoted_price_minor INTEGER NOT NULL,
    reconciliation_status TEXT NOT NULL,
    reconciliation_note_ar TEXT NULL,
    version INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS local_sync_queue (
    operation_id TEXT PRIMARY KEY,
    order_id TEXT NOT NULL,
    tenant_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    status TEXT NOT NULL,
    voucher_number TEXT NOT NULL,
    summary_ar TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    FOREIGN KEY (order_id) REFERENCES spike_orders(order_id)
);

CREATE TABLE IF NOT EXISTS trusted_time_chain (
    sequence_number INTEGER PRIMARY KEY,
    boot_session_id TEXT NOT NULL,
    last_trusted_server_utc TEXT NOT NULL,
    last_observed_system_utc TEXT NOT NULL,
    last_monotonic_ticks INTEGER NOT NULL,
    display_time_zone_id TEXT NOT NULL,
    previous_entry_hash TEXT NOT NULL,
    entry_hash TEXT NOT NULL,
    hmac_signature TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS spike_preferences (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    preferences_json TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS spike_print_log (
    print_id TEXT PRIMARY KEY,
    order_id TEXT NOT NULL,
    order_number TEXT NOT NULL,
    format TEXT NOT NULL,
    byte_length INTEGER NOT NULL,
    sha256_hex TEXT NOT NULL,
    generated_at_utc TEXT NOT NULL
);");

        // The meta, station-state and preferences tables hold one row each: their CHECK (id = 1)
        // makes a second id fail.
        if (ExecuteScalarInt(conn, "SELECT COUNT(*) FROM spike_schema_meta;") == 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO spike_schema_meta (id, schema_version, created_at_utc) VALUES (1, $ver, $now);";
            cmd.Parameters.AddWithValue("$ver", CurrentSpikeSchemaVersion);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        // The first selected branch is the primary branch from the seed options.
        if (ExecuteScalarInt(conn, "SELECT COUNT(*) FROM spike_station_state;") == 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO spike_station_state (id, selected_branch_id) VALUES (1, $branchId);";
            cmd.Parameters.AddWithValue("$branchId", _options.PrimaryBranchId.ToString("D"));
            cmd.ExecuteNonQuery();
        }

        // Seeds branch numbers 1 and 2, the numbers the intake save picks from, each with station
        // 1, epoch 1, and no voucher issued yet.
        if (ExecuteScalarInt(conn, "SELECT COUNT(*) FROM spike_branch_sequences;") == 0)
        {
            WriteBranchSequenceInsertUnlocked(conn, 1, stationNumber: 1, stationEpoch: 1);
            WriteBranchSequenceInsertUnlocked(conn, 2, stationNumber: 1, stationEpoch: 1);
        }

        // The chain needs a genesis entry, because ReadLatestTrustedTimeStateUnlocked throws on an
        // empty table.
        if (ExecuteScalarInt(conn, "SELECT COUNT(*) FROM trusted_time_chain;") == 0)
        {
            // The genesis entry joins the current clock reading with the lease's last online
            // validation time, signed with the HMAC key.
            var now = _clockProvider!();
            var genesis = TrustedTimeEvaluator.CreateGenesis(
                _timeHmacKey,
                now.BootSessionId,
                _leasePolicySnapshot.LastOnlineValidationUtc,
                now.ObservedUtc,
                now.MonotonicElapsedTicks,
                _options.TimeZoneId);
            AppendTrustedTimeStateUnlocked(conn, genesis);
        }
    }

    /// <summary>
    /// Reads the newest chain entry, adds the current clock reading and asks the evaluator whether
    /// time has moved forward consistently. Only an Accepted result that carries a next state is
    /// appended. The write decision is computed either way from the evaluation and the current
    /// lease. The append runs in autocommit, before and outside any intake transaction, so a later
    /// rollback does not remove it.
    /// </summary>
    private StationWriteDecision EvaluateAndPersistTimeUnlocked(SqliteConnection conn)
    {
        var previous = ReadLatestTrustedTimeStateUnlocked(conn);
        var now = _clockProvider!();
        // The null argument means no trusted server time is offered with this local observation.
        var observation = new TrustedTimeObservation(
            now.BootSessionId,
            now.ObservedUtc,
            now.MonotonicElapsedTicks,
            null,
            _options.TimeZoneId);

        var evaluation = TrustedTimeEvaluator.AdvanceAndEvaluate(previous, observation, _timeHmacKey);
        if (evaluation.Status == TrustedTimeStatus.Accepted && evaluation.NextState is not null)
        {
            AppendTrustedTimeStateUnlocked(conn, evaluation.NextState);
        }

        return OfflineWriteCutoffCalculator.Evaluate(evaluation, _leasePolicySnapshot);
    }

    /// <summary>
    /// Returns the entry with the highest sequence number. The timestamps were written in
    /// round-trip "O" format and are parsed back with the invariant culture.
    /// </summary>
    private static TrustedTimeState ReadLatestTrustedTimeStateUnlocked(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT sequence_number, boot_session_id, last_trusted_server_utc, last_observed_system_utc,
       last_monotonic_ticks, display_time_zone_id, previous_entry_hash, entry_hash, hmac_signature
FROM trusted_time_chain
ORDER BY sequence_number DESC
LIMIT 1;";
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Trusted time chain table is unexpectedly empty.");
        }

        return new TrustedTimeState(
            reader.GetInt64(0),
            Guid.Parse(reader.GetString(1)),
            DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
            DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
            reader.GetInt64(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8));
    }

    /// <summary>
    /// The column order matches the SELECT in ReadLatestTrustedTimeStateUnlocked. A duplicate
    /// sequence number hits the primary key and throws.
    /// </summary>
    private static void AppendTrustedTimeStateUnlocked(SqliteConnection conn, TrustedTimeState state)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO trusted_time_chain (
    sequence_number, boot_session_id, last_trusted_server_utc, last_observed_system_utc,
    last_monotonic_ticks, display_time_zone_id, previous_entry_hash, entry_hash, hmac_signature
) VALUES (
    $seq, $bootId, $serverUtc, $obsUtc, $mono, $tz, $prevHash, $entryHash, $hmac
);";
        cmd.Parameters.AddWithValue("$seq", state.SequenceNumber);
        cmd.Parameters.AddWithValue("$bootId", state.BootSessionId.ToString("D"));
        // Both timestamps are converted to UTC before formatting, so every stored string carries
        // the same +00:00 offset.
        cmd.Parameters.AddWithValue("$serverUtc", state.LastTrustedServerUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$obsUtc", state.LastObservedSystemUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$mono", state.LastMonotonicElapsedTicks);
        cmd.Parameters.AddWithValue("$tz", state.DisplayTimeZoneId);
        cmd.Parameters.AddWithValue("$prevHash", state.PreviousEntryHash);
        cmd.Parameters.AddWithValue("$entryHash", state.EntryHash);
        cmd.Parameters.AddWithValue("$hmac", state.HmacSignature);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every seeded range runs from 1 to 99999 with last_issued_sequence at 0, so the first
    /// allocation starts at the bottom of the range.
    /// </summary>
    private static void WriteBranchSequenceInsertUnlocked(SqliteConnection conn, int branchNumber, int stationNumber, int stationEpoch)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO spike_branch_sequences (
    branch_number, station_number, station_epoch, range_start, range_end, last_issued_sequence
) VALUES (
    $branchNumber, $stationNumber, $epoch, 1, 99999, 0
);";
        cmd.Parameters.AddWithValue("$branchNumber", branchNumber);
        cmd.Parameters.AddWithValue("$stationNumber", stationNumber);
        cmd.Parameters.AddWithValue("$epoch", stationEpoch);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Tries a TRUNCATE checkpoint first, which copies the WAL into the main file and cuts the -wal
    /// file to zero length. Errors are ignored so the handle is always released.
    /// </summary>
    private void CloseConnectionUnlocked()
    {
        if (_activeConnection is not null)
        {
            try
            {
                if (_activeConnection.State == ConnectionState.Open)
                {
                    ExecuteNonQuery(_activeConnection, "PRAGMA wal_checkpoint(TRUNCATE);");
                }
            }
            catch
            {
                // Best effort before releasing the connection handle.
            }

            _activeConnection.Close();
            _activeConnection.Dispose();
            _activeConnection = null;
        }
    }

    private static void ExecuteNonQuery(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite returns counts as 64-bit integers, and the result is narrowed with Convert.ToInt32. A
    /// null scalar, for example from a missing row, becomes 0.
    /// </summary>
    private static int ExecuteScalarInt(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var result = cmd.ExecuteScalar();
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts Stopwatch timestamps to TimeSpan ticks (100 ns). For example, a frequency of
    /// 1,000,000 per second and a timestamp of 3,000,000 give 3,000,000 × 10,000,000 / 1,000,000 =
    /// 30,000,000 ticks, which is 3 seconds.
    /// </summary>
    private static long GetCurrentMonotonicElapsedTicks()
    {
        // The product is formed in double so that a large timestamp times 10,000,000 cannot
        // overflow Int64. The cast truncates the fraction.
        return (long)((Stopwatch.GetTimestamp() * (double)TimeSpan.TicksPerSecond) / Stopwatch.Frequency);
    }

    /// <summary>
    /// CryptographicOperations.ZeroMemory is used because an ordinary loop of zero writes could be
    /// optimised away.
    /// </summary>
    private static void CryptographicZero(byte[] buffer)
    {
        CryptographicOperations.ZeroMemory(buffer);
    }

    /// <summary>
    /// Runs the trusted-time check first (which may append a chain entry), then picks the branch,
    /// its preferences and its 50 most recent orders. A blocking message is filled in only when new
    /// writes are not allowed. The requested branch is used for this response only and is not
    /// written back as the selected branch.
    /// </summary>
    public async Task<WorkspaceShellStateContract> LoadShellStateAsync(
        Guid? requestedBranchId = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            var decision = EvaluateAndPersistTimeUnlocked(connection);
            var selectedBranchId = ResolveSelectedBranchUnlocked(connection, requestedBranchId);
            // Any id other than the secondary branch, including the primary, shows the primary
            // branch name.
            var selectedBranchName = selectedBranchId == _options.SecondaryBranchId
                ? _options.SecondaryBranchName
                : _options.PrimaryBranchName;
            var preferences = LoadPreferencesUnlocked(connection, selectedBranchId);
            // Two empty strings choose the unfiltered query branch of SearchOrdersUnlocked: the
            // newest 50 orders of the branch.
            var orders = SearchOrdersUnlocked(connection, selectedBranchId, string.Empty, string.Empty);

            return new WorkspaceShellStateContract(
                _options.TenantId,
                _options.CenterName,
                selectedBranchId,
                selectedBranchName,
                _options.CurrencyCode,
                _options.MinorUnitScale,
                _options.UserDisplayName,
                false,
                decision.CanExecuteNewWrites ? null : decision.UserMessageAr,
                BuildBranches(),
                BuildNavigationItems(selectedBranchId),
                ["CustomerName", "CustomerPhone", "ProblemDescription"],
                preferences,
                orders,
                true,
                true,
                "Extended",
                false,
                null,
                null,
                null,
                null,
                false,
                "EG",
                "",
                "");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepts only the two configured branch ids. After storing the choice, it releases the gate
    /// and then calls LoadShellStateAsync, which takes the gate again. Calling it while still
    /// holding the semaphore would deadlock.
    /// </summary>
    public async Task<WorkspaceShellStateContract> SwitchBranchAsync(Guid targetBranchId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            if (targetBranchId != _options.PrimaryBranchId && targetBranchId != _options.SecondaryBranchId)
            {
                // Thrown inside the gate. The finally block still releases it.
                throw new InvalidOperationException("الفرع المحدد غير مسجل ضمن نطاق هذه المحطة.");
            }

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "UPDATE spike_station_state SET selected_branch_id = $branchId WHERE id = 1;";
            cmd.Parameters.AddWithValue("$branchId", targetBranchId.ToString("D"));
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        return await LoadShellStateAsync(targetBranchId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// If codeToken is not blank it is the token source, otherwise the raw query is. The normalized
    /// token is sent to the search and echoed back in the response so the caller can see what was
    /// matched.
    /// </summary>
    public async Task<WorkspaceSearchResponseContract> SearchOrdersAsync(
        Guid branchId,
        string? rawQuery,
        string? codeToken,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            var tokenSource = string.IsNullOrWhiteSpace(codeToken) ? rawQuery ?? string.Empty : codeToken;
            var normalizedToken = BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(tokenSource);
            var results = SearchOrdersUnlocked(connection, branchId, rawQuery ?? string.Empty, normalizedToken);
            return new WorkspaceSearchResponseContract(branchId, normalizedToken, results);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when no order has that id. There is no transaction, so the command runs without
    /// one.
    /// </summary>
    public async Task<WorkspaceOrderRowContract?> GetCommittedOrderSnapshotAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return FindOrderByIdUnlocked(EnsureOpenConnection(), null, orderId);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A requested id is used only when it matches a configured branch. Otherwise the stored
    /// selection is used, and if that is missing or not a valid Guid, the primary branch.
    /// </summary>
    private Guid ResolveSelectedBranchUnlocked(SqliteConnection conn, Guid? requestedBranchId)
    {
        if (requestedBranchId.HasValue
            && (requestedBranchId.Value == _options.PrimaryBranchId || requestedBranchId.Value == _options.SecondaryBranchId))
        {
            return requestedBranchId.Value;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT selected_branch_id FROM spike_station_state WHERE id = 1;";
        var stored = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return Guid.TryParse(stored, out var branchId) ? branchId : _options.PrimaryBranchId;
    }

    /// <summary>
    /// Returns the stored JSON as it is, in which case selectedBranchId is ignored. The built-in
    /// defaults, which use selectedBranchId as the preferred branch, apply only when no row exists,
    /// the JSON is blank, or it deserializes to null.
    /// </summary>
    private static WorkspaceUserPreferencesContract LoadPreferencesUnlocked(SqliteConnection conn, Guid selectedBranchId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT preferences_json FROM spike_preferences WHERE id = 1;";
        var json = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(json))
        {
            var stored = JsonSerializer.Deserialize<WorkspaceUserPreferencesContract>(json, JsonOptions);
            if (stored is not null)
            {
                return stored;
            }
        }

        return new WorkspaceUserPreferencesContract(
            selectedBranchId,
            false,
            "operations",
            "Balanced",
            "light",
            true,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["intake.new"] = "Alt+N",
                ["search.focus"] = "Ctrl+K",
                ["barcode.focus"] = "F2",
                ["order.confirmSave"] = "Ctrl+Enter",
                ["document.print"] = "Ctrl+P",
                ["shortcuts.help"] = "F1",
            },
            ["intake.new", "search.focus", "barcode.focus", "order.confirmSave", "document.print", "shortcuts.help"]);
    }

    /// <summary>
    /// With no text and no code token it lists the branch's 50 newest orders. Otherwise it matches
    /// the name against the raw text, the order number and device serial against the code token (or
    /// the raw text when there is no token), and the phone against the digits only. All results
    /// stay within the branch, newest first, at most 50.
    /// </summary>
    private static List<WorkspaceOrderRowContract> SearchOrdersUnlocked(SqliteConnection conn, Guid branchId, string rawQuery, string codeToken)
    {
        using var cmd = conn.CreateCommand();
        var trimmed = rawQuery.Trim();
        // Stored phones were saved through the same helper (see the intake save), so both sides of
        // the phone LIKE are filtered the same way.
        var digits = ExtractAsciiPhoneDigits(trimmed);
        if (string.IsNullOrWhiteSpace(trimmed) && string.IsNullOrWhiteSpace(codeToken))
        {
            cmd.CommandText = @"SELECT order_id, order_number, branch_id, customer_name, customer_phone, problem_description,
       device_serial, workflow_status_code, quoted_price_minor, reconciliation_status,
       reconciliation_note_ar, version, created_at_utc
FROM spike_orders
WHERE branch_id = $branchId
ORDER BY created_at_utc DESC
LIMIT 50;";
            cmd.Parameters.AddWithValue("$branchId", branchId.ToString("D"));
        }
        else
        {
            cmd.CommandText = @"SELECT order_id, order_number, branch_id, customer_name, customer_phone, problem_description,
       device_serial, workflow_status_code, quoted_price_minor, reconciliation_status,
       reconciliation_note_ar, version, created_at_utc
FROM spike_orders
WHERE branch_id = $branchId
  AND (
        customer_name LIKE $likeRaw
     OR order_number LIKE $likeCode
     OR COALESCE(device_serial, '') LIKE $likeCode
     OR ($digits <> '' AND customer_phone LIKE $likeDigits)
  )
ORDER BY created_at_utc DESC
LIMIT 50;";
            cmd.Parameters.AddWithValue("$branchId", branchId.ToString("D"));
            // For example, a trimmed query of "Sam" becomes "%Sam%", a substring match. SQLite's
            // LIKE ignores case only for ASCII letters.
            cmd.Parameters.AddWithValue("$likeRaw", "%" + trimmed + "%");
            cmd.Parameters.AddWithValue("$likeCode", "%" + (string.IsNullOrWhiteSpace(codeToken) ? trimmed : codeToken) + "%");
            cmd.Parameters.AddWithValue("$digits", digits);
            cmd.Parameters.AddWithValue("$likeDigits", "%" + digits + "%");
        }

        var rows = new List<WorkspaceOrderRowContract>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(ReadOrderRow(reader));
        }

        return rows;
    }

    /// <summary>
    /// The transaction must be passed when the connection has one open, because
    /// Microsoft.Data.Sqlite refuses to run a command without it during a pending transaction.
    /// Reads outside a transaction pass null.
    /// </summary>
    private static WorkspaceOrderRowContract? FindOrderByIdUnlocked(SqliteConnection conn, SqliteTransaction? tx, Guid orderId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT order_id, order_number, branch_id, customer_name, customer_phone, problem_description,
       device_serial, workflow_status_code, quoted_price_minor, reconciliation_status,
       reconciliation_note_ar, version, created_at_utc
FROM spike_orders
WHERE order_id = $orderId
LIMIT 1;";
        cmd.Parameters.AddWithValue("$orderId", orderId.ToString("D"));
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadOrderRow(reader) : null;
    }

    /// <summary>
    /// The ordinals match the 13-column SELECT shared by the search and by-id queries. The fields
    /// after the creation time are not stored in the table and are filled with fixed constants and
    /// zeros.
    /// </summary>
    private static WorkspaceOrderRowContract ReadOrderRow(SqliteDataReader reader)
    {
        return new WorkspaceOrderRowContract(
            Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            Guid.Parse(reader.GetString(2)),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6),
            reader.GetString(7),
            reader.GetInt64(8),
            reader.GetString(9),
            reader.IsDBNull(10) ? null : reader.GetString(10),
            reader.GetInt64(11),
            DateTimeOffset.Parse(reader.GetString(12), CultureInfo.InvariantCulture),
            null,
            null,
            null,
            null,
            "IN_BRANCH",
            "بالفرع",
            "UNPAID",
            "غير مسدد",
            0L,
            0L,
            null,
            null,
            false,
            0L,
            0L);
    }

    private IReadOnlyList<WorkspaceBranchOptionContract> BuildBranches()
    {
        // Always exactly two options, primary then secondary. The secondary entry has several
        // flags turned off that are on for the primary.
        return
        [
            new WorkspaceBranchOptionContract(
                _options.PrimaryBranchId,
                _options.PrimaryBranchCode,
                _options.PrimaryBranchName,
                true, true, true, true, true, true, true),
            new WorkspaceBranchOptionContract(
                _options.SecondaryBranchId,
                _options.SecondaryBranchCode,
                _options.SecondaryBranchName,
                true, true, false, false, true, false, false),
        ];
    }

    private IReadOnlyList<WorkspaceNavigationItemContract> BuildNavigationItems(Guid selectedBranchId)
    {
        // Only the sales and inventory entries depend on this flag. The other seven are always
        // enabled.
        var isPrimaryBranch = selectedBranchId == _options.PrimaryBranchId;
        return
        [
            new WorkspaceNavigationItemContract("dashboard", "الرئيسية التشغيلية", "/workspace", "nav.dashboard", true),
            new WorkspaceNavigationItemContract("repairs", "طلبات الصيانة", "/workspace/repairs", "nav.repairs", true),
            new WorkspaceNavigationItemContract("sales", "نقطة البيع السريع", "/workspace/sales", "nav.sales", isPrimaryBranch),
            new WorkspaceNavigationItemContract("customers", "العملاء والأجهزة", "/workspace/customers", "nav.customers", true),
            new WorkspaceNavigationItemContract("inventory", "المخزون والتحويلات", "/workspace/inventory", "nav.inventory", isPrimaryBranch),
            new WorkspaceNavigationItemContract("treasury", "الخزنة والورديات", "/workspace/treasury", "nav.treasury", true),
            new WorkspaceNavigationItemContract("branches", "الفروع ومحطات الديسكتوب", "/workspace/branches", "nav.branches", true),
            new WorkspaceNavigationItemContract("sync-conflicts", "تعارضات المزامنة", "/workspace/sync-conflicts", "nav.sync", true),
            new WorkspaceNavigationItemContract("settings", "إعدادات المركز والاشتراك", "/workspace/settings", "nav.settings", true),
        ];
    }

    /// <summary>
    /// Normalizes the digits first, then keeps only the characters '0' to '9', dropping spaces,
    /// dashes, plus signs and the like.
    /// </summary>
    private static string ExtractAsciiPhoneDigits(string rawPhone)
    {
        return new string(BarcodeAndNumeralNormalizer.NormalizeDigits(rawPhone).Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>
    /// Intake save: writes the "synced-copy row + queue row + reserved voucher" tri-write atomically
    /// inside one encrypted SQLite transaction. BEGIN IMMEDIATE -&gt; read-or-allocate voucher -&gt; write
    /// order -&gt; write queue row -&gt; (optional injected fault) -&gt; COMMIT, or ROLLBACK on any failure
    /// with no state change. A retry with the same operation id and the same payload is a true idempotent
    /// no-op.
    /// </summary>
    public async Task<LocalIntakeSaveOutcome> SaveSampleIntakeAndEnqueueAsync(
        CreateWorkspaceIntakeRequest request,
        CancellationToken cancellationToken = default)
    {
        // The checks run in this order: write permission, then field validation, then free disk
        // space. Only after all of them pass is a transaction opened. An outcome returned before
        // that point has written nothing except a possible trusted-time chain entry.
        ArgumentNullException.ThrowIfNull(request);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            // This may append a chain entry in autocommit before the intake transaction. That
            // entry stays even if the save itself is refused or rolled back.
            var decision = EvaluateAndPersistTimeUnlocked(connection);
            if (!decision.CanExecuteNewWrites)
            {
                // The decision's own message is preferred, with a fixed Arabic fallback when it
                // has none.
                return new LocalIntakeSaveOutcome(
                    false,
                    "forbidden",
                    decision.UserMessageAr ?? "المحطة مقفلة مؤقتاً عن تسجيل عمليات جديدة.",
                    null, null, null);
            }

            // All field errors are returned together as a dictionary, with no partial write.
            var validationErrors = ValidateIntakeRequest(request);
            if (validationErrors.Count > 0)
            {
                return new LocalIntakeSaveOutcome(
                    false,
                    "rejected",
                    "يرجى استكمال الحقول الإلزامية لطلب الاستلام قبل الحفظ.",
                    null, null, validationErrors);
            }

            // The free space is measured on the folder that holds the database, so a nearly full
            // disk is refused before the WAL grows.
            var availableFree = _diskSpaceProbe.GetAvailableFreeBytes(Path.GetDirectoryName(_databaseFilePath));
            if (availableFree < _options.MinimumFreeDiskBytes)
            {
                return new LocalIntakeSaveOutcome(
                    false,
                    "rejected",
                    "مساحة التخزين على القرص المحلي منخفضة جداً؛ تعذر حفظ العملية مع بقاء السجلات السابقة سليمة.",
                    null, null, null);
            }

            // A blank serial is stored as NULL, so the search's COALESCE turns it into '' rather
            // than matching a placeholder.
            var serial = string.IsNullOrWhiteSpace(request.DeviceSerial)
                ? null
                : BarcodeAndNumeralNormalizer.NormalizeBarcodeToken(request.DeviceSerial);

            var normalizedPhone = ExtractAsciiPhoneDigits(request.CustomerPhone);
            var customerName = request.CustomerName.Trim();
            var problem = request.ProblemDescription.Trim();

            // The hashed form holds only the trimmed and normalized business fields and leaves out
            // OperationId. A retry with the same content but different spacing or phone
            // punctuation therefore gives the same hash.
            var canonicalPayload = JsonSerializer.Serialize(new
            {
                request.BranchId,
                CustomerName = customerName,
                CustomerPhone = normalizedPhone,
                ProblemDescription = problem,
                DeviceSerial = serial,
                request.QuotedPriceMinor,
            }, JsonOptions);
            var payloadHash = PayloadHashCalculator.ComputeCanonicalJsonHash("intake.create", canonicalPayload);

            // Microsoft.Data.Sqlite's default transaction takes SQLite's write lock when it
            // begins. Every command inside must have this transaction assigned.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // Idempotency check: an existing queue row with the same operation id either
                // replays the earlier result (same hash) or rejects the request (different hash).
                // In both cases nothing new is written.
                var alreadyQueued = FindQueuedByOperationIdUnlocked(connection, transaction, request.OperationId);
                if (alreadyQueued is not null)
                {
                    // Hex case is ignored, so the same hash in upper or lower case still counts as
                    // a match.
                    if (!string.Equals(alreadyQueued.Value.PayloadHash, payloadHash, StringComparison.OrdinalIgnoreCase))
                    {
                        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                        return new LocalIntakeSaveOutcome(
                            false,
                            "rejected",
                            "معرّف العملية مستخدم مسبقاً ببيانات مختلفة؛ يرجى بدء عملية حفظ جديدة.",
                            null, null, null);
                    }

                    var existingOrder = FindOrderByIdUnlocked(connection, transaction, alreadyQueued.Value.OrderId);
                    // The replay transaction made no writes. Committing just closes it.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return new LocalIntakeSaveOutcome(
                        true,
                        "saved-locally",
                        alreadyQueued.Value.Operation.SummaryAr,
                        existingOrder,
                        alreadyQueued.Value.Operation,
                        null);
                }

                // The secondary branch uses sequence row 2. Any other branch id, the primary
                // included, uses row 1.
                var branchNumber = request.BranchId == _options.SecondaryBranchId ? 2 : 1;
                var currentSequence = ReadBranchSequenceUnlocked(connection, transaction, branchNumber);
                // The counter is read and advanced inside the same write transaction, so two saves
                // cannot receive the same voucher. A rollback puts last_issued_sequence back and
                // the number is not used up.
                var (voucherNumber, nextSequence) = currentSequence.AllocateNext();
                WriteBranchSequenceUnlocked(connection, transaction, branchNumber, nextSequence);

                // A version-7 Guid built from the evaluated time, so order ids sort roughly in the
                // order they were created.
                var orderId = Guid.CreateVersion7(decision.EvaluatedAtUtc);
                // The "O" format of a UTC value sorts as text in time order. The ORDER BY
                // created_at_utc clauses depend on this.
                var createdAtUtc = decision.EvaluatedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
                var summaryAr = $"تم الحفظ محلياً برقم إيصال مؤقت {voucherNumber} وإدراجه في طابور المزامنة.";

                await using (var orderCmd = connection.CreateCommand())
                {
                    orderCmd.Transaction = transaction;
                    orderCmd.CommandText = @"INSERT INTO spike_orders (
    order_id, tenant_id, branch_id, order_number, customer_name, customer_phone,
    problem_description, device_serial, workflow_status_code, quoted_price_minor,
    reconciliation_status, reconciliation_note_ar, version, created_at_utc
) VALUES (
    $orderId, $tenantId, $branchId, $orderNumber, $customerName, $customerPhone,
    $problemDescription, $deviceSerial, $workflowStatus, $quotedPriceMinor,
    $reconciliationStatus, $reconciliationNote, 1, $createdAtUtc
);";
                    orderCmd.Parameters.AddWithValue("$orderId", orderId.ToString("D"));
                    orderCmd.Parameters.AddWithValue("$tenantId", _options.TenantId.ToString("D"));
                    orderCmd.Parameters.AddWithValue("$branchId", request.BranchId.ToString("D"));
                    // order_number is UNIQUE, so a repeated voucher number makes this insert
                    // throw, and the catch rolls everything back.
                    orderCmd.Parameters.AddWithValue("$orderNumber", voucherNumber);
                    orderCmd.Parameters.AddWithValue("$customerName", customerName);
                    orderCmd.Parameters.AddWithValue("$customerPhone", normalizedPhone);
                    orderCmd.Parameters.AddWithValue("$problemDescription", problem);
                    orderCmd.Parameters.AddWithValue("$deviceSerial", (object?)serial ?? DBNull.Value);
                    orderCmd.Parameters.AddWithValue("$workflowStatus", RepairLifecycleState.Created.ToString());
                    orderCmd.Parameters.AddWithValue("$quotedPriceMinor", request.QuotedPriceMinor);
                    orderCmd.Parameters.AddWithValue("$reconciliationStatus", "محفوظ محلياً بانتظار المزامنة");
                    orderCmd.Parameters.AddWithValue("$reconciliationNote", "مسجل في مخزن المحطة المشفر ريثما يعود الاتصال");
                    orderCmd.Parameters.AddWithValue("$createdAtUtc", createdAtUtc);
                    await orderCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await using (var queueCmd = connection.CreateCommand())
                {
                    queueCmd.Transaction = transaction;
                    queueCmd.CommandText = @"INSERT INTO local_sync_queue (
    operation_id, order_id, tenant_id, branch_id, kind, status,
    voucher_number, summary_ar, payload_json, payload_hash, created_at_utc
) VALUES (
    $operationId, $orderId, $tenantId, $branchId, 'intake.create', 'saved-locally',
    $voucherNumber, $summaryAr, $payloadJson, $payloadHash, $createdAtUtc
);";
                    queueCmd.Parameters.AddWithValue("$operationId", request.OperationId.ToString("D"));
                    queueCmd.Parameters.AddWithValue("$orderId", orderId.ToString("D"));
                    queueCmd.Parameters.AddWithValue("$tenantId", _options.TenantId.ToString("D"));
                    queueCmd.Parameters.AddWithValue("$branchId", request.BranchId.ToString("D"));
                    queueCmd.Parameters.AddWithValue("$voucherNumber", voucherNumber);
                    queueCmd.Parameters.AddWithValue("$summaryAr", summaryAr);
                    // The full request is stored as the payload, OperationId included, while
                    // payload_hash covers only the canonical fields.
                    queueCmd.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(request, JsonOptions));
                    queueCmd.Parameters.AddWithValue("$payloadHash", payloadHash);
                    queueCmd.Parameters.AddWithValue("$createdAtUtc", createdAtUtc);
                    await queueCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // An exception here leaves both inserts uncommitted, so the catch rollback removes
                // the order, the queue row and the sequence update together.
                _beforeCommitFaultHook?.Invoke();

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

                // Built in memory to mirror the row just inserted, with version 1, so no read-back
                // query is needed after commit.
                var createdOrder = new WorkspaceOrderRowContract(
                    orderId,
                    voucherNumber,
                    request.BranchId,
                    customerName,
                    normalizedPhone,
                    problem,
                    serial,
                    RepairLifecycleState.Created.ToString(),
                    request.QuotedPriceMinor,
                    "محفوظ محلياً بانتظار المزامنة",
                    "مسجل في مخزن المحطة المشفر ريثما يعود الاتصال",
                    1L,
                    decision.EvaluatedAtUtc.ToUniversalTime(),
                    null,
                    null,
                    null,
                    null,
                    "IN_BRANCH",
                    "بالفرع",
                    "UNPAID",
                    "غير مسدد",
                    0L,
                    0L,
                    null,
                    null,
                    false,
                    0L,
                    0L);

                var queuedOperation = new DesktopQueuedOperationContract(
                    request.OperationId,
                    _options.TenantId,
                    request.BranchId,
                    "intake.create",
                    "saved-locally",
                    voucherNumber,
                    summaryAr,
                    decision.EvaluatedAtUtc.ToUniversalTime(),
                    JsonSerializer.Serialize(request, JsonOptions));

                return new LocalIntakeSaveOutcome(
                    true,
                    "saved-locally",
                    summaryAr,
                    createdOrder,
                    queuedOperation,
                    null);
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new LocalIntakeSaveOutcome(
                    false,
                    "rejected",
                    "تعذر إتمام الكتابة في المخزن المحلي؛ تم التراجع الكامل وبقيت السجلات السابقة كما هي دون تغيير.",
                    null, null, null);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Merges the input with the current preferences: blank strings and null collections or branch
    /// ids keep the current values, strings are trimmed, and the two booleans always come from the
    /// input. The merged record is then stored as the one row with id 1.
    /// </summary>
    public async Task<WorkspaceUserPreferencesContract> SavePreferencesAsync(SaveWorkspacePreferencesContract input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            // The branch id affects the result only when no preferences are stored yet, because it
            // seeds the defaults.
            var selectedBranchId = ResolveSelectedBranchUnlocked(connection, input.PreferredBranchId);
            var current = LoadPreferencesUnlocked(connection, selectedBranchId);

            var merged = new WorkspaceUserPreferencesContract(
                input.PreferredBranchId ?? current.PreferredBranchId,
                input.CompactTables,
                string.IsNullOrWhiteSpace(input.DefaultLandingSection) ? current.DefaultLandingSection : input.DefaultLandingSection.Trim(),
                string.IsNullOrWhiteSpace(input.InteractionMode) ? current.InteractionMode : input.InteractionMode.Trim(),
                string.IsNullOrWhiteSpace(input.ThemePreference) ? current.ThemePreference : input.ThemePreference.Trim(),
                input.ShortcutsEnabled,
                input.ShortcutBindings ?? current.ShortcutBindings,
                input.ActionDockOrder ?? current.ActionDockOrder);

            await using var cmd = connection.CreateCommand();
            // An upsert on the singleton id, so the first save inserts the row and every later
            // save overwrites it.
            cmd.CommandText = @"INSERT INTO spike_preferences (id, preferences_json, updated_at_utc)
VALUES (1, $json, $updatedAt)
ON CONFLICT(id) DO UPDATE SET
    preferences_json = excluded.preferences_json,
    updated_at_utc = excluded.updated_at_utc;";
            cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(merged, JsonOptions));
            cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return merged;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lists every queue row whatever its status, oldest first. A null or empty branch id returns
    /// all branches.
    /// </summary>
    public async Task<IReadOnlyList<DesktopQueuedOperationContract>> ListPendingQueueAsync(
        Guid? branchId = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            await using var cmd = connection.CreateCommand();
            if (branchId.HasValue && branchId.Value != Guid.Empty)
            {
                cmd.CommandText = @"SELECT operation_id, tenant_id, branch_id, kind, status, voucher_number, summary_ar, created_at_utc, payload_json
FROM local_sync_queue
WHERE branch_id = $branchId
ORDER BY created_at_utc ASC;";
                cmd.Parameters.AddWithValue("$branchId", branchId.Value.ToString("D"));
            }
            else
            {
                cmd.CommandText = @"SELECT operation_id, tenant_id, branch_id, kind, status, voucher_number, summary_ar, created_at_utc, payload_json
FROM local_sync_queue
ORDER BY created_at_utc ASC;";
            }

            var items = new List<DesktopQueuedOperationContract>();
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                items.Add(new DesktopQueuedOperationContract(
                    Guid.Parse(reader.GetString(0)),
                    Guid.Parse(reader.GetString(1)),
                    Guid.Parse(reader.GetString(2)),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                    reader.GetString(8)));
            }

            return items;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A fresh print id is made on each call, so recording the same print twice adds two rows.
    /// order_id has no foreign key, so the row is written even if no matching order exists.
    /// </summary>
    public async Task RecordSamplePrintAuditAsync(DesktopSamplePrintResultContract printResult, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(printResult);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = EnsureOpenConnection();
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = @"INSERT INTO spike_print_log (
    print_id, order_id, order_number, format, byte_length, sha256_hex, generated_at_utc
) VALUES (
    $printId, $orderId, $orderNumber, $format, $byteLength, $sha256Hex, $generatedAtUtc
);";
            cmd.Parameters.AddWithValue("$printId", Guid.NewGuid().ToString("D"));
            cmd.Parameters.AddWithValue("$orderId", printResult.OrderId.ToString("D"));
            cmd.Parameters.AddWithValue("$orderNumber", printResult.OrderNumber);
            cmd.Parameters.AddWithValue("$format", printResult.Format);
            cmd.Parameters.AddWithValue("$byteLength", printResult.ByteLength);
            cmd.Parameters.AddWithValue("$sha256Hex", printResult.Sha256Hex);
            cmd.Parameters.AddWithValue("$generatedAtUtc", printResult.GeneratedAtUtc.ToString("O", CultureInfo.InvariantCulture));

            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs inside the save transaction. The ordinals pick tenant (2), branch (3) and created time
    /// (10) for the contract, and return order id (1) and payload hash (9) separately for the
    /// idempotency check.
    /// </summary>
    private static (Guid OrderId, string PayloadHash, DesktopQueuedOperationContract Operation)? FindQueuedByOperationIdUnlocked(
        SqliteConnection conn,
        SqliteTransaction tx,
        Guid operationId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT operation_id, order_id, tenant_id, branch_id, kind, status,
       voucher_number, summary_ar, payload_json, payload_hash, created_at_utc
FROM local_sync_queue
WHERE operation_id = $opId
LIMIT 1;";
        cmd.Parameters.AddWithValue("$opId", operationId.ToString("D"));
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var queued = new DesktopQueuedOperationContract(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(2)),
            Guid.Parse(reader.GetString(3)),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            DateTimeOffset.Parse(reader.GetString(10), CultureInfo.InvariantCulture),
            reader.GetString(8));

        return (Guid.Parse(reader.GetString(1)), reader.GetString(9), queued);
    }

    /// <summary>
    /// A missing row throws InvalidOperationException. Inside the intake save, that becomes a
    /// rollback with a rejected outcome.
    /// </summary>
    private static StationVoucherSequenceState ReadBranchSequenceUnlocked(SqliteConnection conn, SqliteTransaction tx, int branchNumber)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"SELECT branch_number, station_number, station_epoch, range_start, range_end, last_issued_sequence
FROM spike_branch_sequences
WHERE branch_number = $branchNumber;";
        cmd.Parameters.AddWithValue("$branchNumber", branchNumber);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException($"Missing voucher sequence state for branch {branchNumber}.");
        }

        return new StationVoucherSequenceState(
            reader.GetInt32(0),
            reader.GetInt32(1),
            reader.GetInt32(2),
            reader.GetInt64(3),
            reader.GetInt64(4),
            reader.GetInt64(5));
    }

    /// <summary>
    /// The epoch is written back along with the counter, so whatever epoch the allocator returns is
    /// kept in the row.
    /// </summary>
    private static void WriteBranchSequenceUnlocked(SqliteConnection conn, SqliteTransaction tx, int branchNumber, StationVoucherSequenceState next)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"UPDATE spike_branch_sequences
SET station_epoch = $epoch,
    last_issued_sequence = $lastSeq
WHERE branch_number = $branchNumber;";
        cmd.Parameters.AddWithValue("$epoch", next.StationEpoch);
        cmd.Parameters.AddWithValue("$lastSeq", next.LastIssuedSequence);
        cmd.Parameters.AddWithValue("$branchNumber", branchNumber);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Collects every problem rather than stopping at the first. The keys are camelCase field
    /// names, and an empty dictionary means the request is valid.
    /// </summary>
    private static Dictionary<string, string> ValidateIntakeRequest(CreateWorkspaceIntakeRequest request)
    {
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        // Guid.Empty is rejected because the operation id is what the idempotency lookup in the
        // save depends on.
        if (request.OperationId == Guid.Empty)
        {
            errors["operationId"] = "معرّف العملية مطلوب.";
        }

        if (request.BranchId == Guid.Empty)
        {
            errors["branchId"] = "يرجى تحديد الفرع النشط.";
        }

        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            errors["customerName"] = "يرجى إدخال اسم العميل.";
        }

        // Fewer than 8 ASCII digits after normalization and filtering is rejected. For example,
        // "12-34-56" keeps six digits and fails.
        if (ExtractAsciiPhoneDigits(request.CustomerPhone).Length < 8)
        {
            errors["customerPhone"] = "يرجى إدخال رقم هاتف صحيح للعميل.";
        }

        if (string.IsNullOrWhiteSpace(request.ProblemDescription))
        {
            errors["problemDescription"] = "يرجى كتابة وصف العطل أو الخدمة.";
        }

        // A price of zero is allowed. Only negative minor amounts are rejected.
        if (request.QuotedPriceMinor < 0)
        {
            errors["quotedPriceMinor"] = "لا يمكن أن تكون التكلفة المبدئية بالسالب.";
        }

        return errors;
    }
}
