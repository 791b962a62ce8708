/*
 * Keeps an encrypted local SQLite copy of one station snapshot so the desktop station can work
 * from it offline. All database access goes through one lazily opened connection, keyed with the
 * 32-byte key given to the constructor. Each method that touches it first waits on a one-slot
 * semaphore, so two callers never share the connection at once. InitializeAsync must create the
 * six tables before the other methods can query them. ApplySnapshotAsync checks a snapshot's
 * checksum and then replaces the contents of all six tables in one transaction, the read methods
 * return what the last applied snapshot left behind, and Dispose closes the connection and zeroes
 * the key copy.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dratelin.Contracts.Stations;
using Dratelin.Rules;
using SQLitePCL;
using static System.Security.Cryptography.CryptographicOperations;

namespace Dratelin.Desktop.Runtime.Snapshot;

/// <summary>
/// Owns the connection and its own copy of the key, so instances must be disposed to close the file
/// and clear the key bytes.
/// </summary>
public sealed class StationSnapshotStore : IDisposable
{
    /// <summary>
    /// Lazy in its default thread-safe mode runs Batteries_V2.Init at most once per process,
    /// however many stores are built, and always before the first connection opens.
    /// </summary>
    private static readonly Lazy<bool> SqlCipherInit = new(() =>
    {
        Batteries_V2.Init();
        return true;
    });

    /// <summary>
    /// Web defaults give camelCase property names, and these options are used only to build the
    /// checksum payload, so changing them changes every computed hash.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _databaseFilePath;
    /// <summary>
    /// Private copy of the caller's key, read on every reconnect and overwritten with zeros in
    /// Dispose.
    /// </summary>
    private readonly byte[] _sqlCipherKey;
    /// <summary>
    /// Null until the first call that needs it; replaced whenever it is found in any state other
    /// than Open.
    /// </summary>
    private SqliteConnection? _activeConnection;
    private bool _disposed;
    /// <summary>
    /// An async-friendly mutex that is not reentrant, so a method holding it must not call another
    /// public method of this class; EnsureOpenConnection does not take it for this reason.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StationSnapshotStore(string databaseFilePath, ReadOnlySpan<byte> sqlCipherKey)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
            throw new ArgumentException("Database file path is required.", nameof(databaseFilePath));

        // Exactly 32 bytes are required, and the hex form of the key built later is therefore
        // always 64 characters.
        if (sqlCipherKey.Length != 32)
            throw new ArgumentException("SQLCipher key must be 32 bytes.", nameof(sqlCipherKey));

        // Forces the one-time native initialisation before any connection can be created.
        _ = SqlCipherInit.Value;
        // Resolving to a full path now means a later change of the working directory cannot switch
        // which file is opened.
        _databaseFilePath = Path.GetFullPath(databaseFilePath);
        // A span cannot be kept in a field, so the bytes are copied; the caller may then clear its
        // own buffer.
        _sqlCipherKey = sqlCipherKey.ToArray();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // IF NOT EXISTS lets this run on every start without touching existing rows or
                // failing on existing tables.
                cmd.CommandText = """
    CREATE TABLE IF NOT EXISTS local_snapshot_meta (
        snapshot_id TEXT PRIMARY KEY,
        station_id TEXT NOT NULL,
        tenant_id TEXT NOT NULL,
        branch_id TEXT NOT NULL,
        station_epoch TEXT NOT NULL,
        snapshot_version INTEGER NOT NULL,
        checksum_sha256 TEXT NOT NULL,
        is_ready_for_offline INTEGER NOT NULL,
        generated_at_utc TEXT NOT NULL,
        applied_at_utc TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_branch_profile (
        branch_id TEXT PRIMARY KEY,
        tenant_id TEXT NOT NULL,
        branch_code TEXT NOT NULL,
        display_name TEXT NOT NULL,
        phone TEXT,
        address_line TEXT,
        tax_registration_number TEXT,
        currency_code TEXT NOT NULL,
        minor_unit_scale INTEGER NOT NULL,
        timezone_id TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_authorized_workers (
        user_id TEXT PRIMARY KEY,
        display_name TEXT NOT NULL,
        username TEXT NOT NULL UNIQUE,
        role_code TEXT NOT NULL,
        permissions_csv TEXT NOT NULL,
        station_pin_hash TEXT NULL
    );

    CREATE TABLE IF NOT EXISTS local_catalog_devices (
        model_id TEXT PRIMARY KEY,
        brand_name TEXT NOT NULL,
        model_name TEXT NOT NULL,
        category_name TEXT NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_catalog_parts (
        part_id TEXT PRIMARY KEY,
        part_code TEXT NOT NULL,
        display_name TEXT NOT NULL,
        selling_price_minor INTEGER NOT NULL,
        barcode TEXT,
        quantity_on_hand INTEGER NOT NULL
    );

    CREATE TABLE IF NOT EXISTS local_document_templates (
        template_type TEXT PRIMARY KEY,
        title_ar TEXT NOT NULL,
        content_ar TEXT NOT NULL
    );
""";
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // Adds station_pin_hash to a local_authorized_workers table that was created
                // without it; when the column already exists SQLite rejects the ALTER and the
                // exception is ignored, so the step can repeat on every start.
                try
                {
                    using SqliteCommand alterCmd = conn.CreateCommand();
                    alterCmd.CommandText = "ALTER TABLE local_authorized_workers ADD COLUMN station_pin_hash TEXT NULL;";
                    await alterCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (SqliteException)
                {
                }
            }
        }
        finally
        {
            // Release returns the previous count, which is not needed.
            _ = _gate.Release();
        }
    }

    public async Task<bool> ApplySnapshotAsync(StationSnapshotDto snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The checksum covers only these ten members, serialized in this order with camelCase
        // names, so SnapshotId, SnapshotVersion, GeneratedAtUtc and ChecksumSha256 are outside it,
        // and reordering or renaming a member changes the hash.
        string payload = JsonSerializer.Serialize(new
        {
            snapshot.StationId,
            snapshot.TenantId,
            snapshot.BranchId,
            snapshot.StationEpoch,
            snapshot.BranchProfile,
            snapshot.AuthorizedWorkers,
            snapshot.CatalogDevices,
            snapshot.CatalogParts,
            snapshot.DocumentTemplates,
            snapshot.OperationalLimits
        }, JsonOptions);

        string localChecksum = StationRules.CalculateSha256Checksum(payload);

        // A mismatch returns false before the gate or connection is touched, leaving the stored
        // snapshot as it was.
        if (!StationRules.VerifySha256Checksum(payload, snapshot.ChecksumSha256))
            return false;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            // BeginTransactionAsync is typed as DbTransaction, hence the cast; every command below
            // sets Transaction to tx so all of them commit or roll back together.
            await using SqliteTransaction tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                // The tables are emptied before inserting, so an apply is a full replacement
                // rather than a merge, and because this is inside the transaction a failed apply
                // keeps the previous snapshot.
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_snapshot_meta;", cancellationToken).ConfigureAwait(false);
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_branch_profile;", cancellationToken).ConfigureAwait(false);
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_authorized_workers;", cancellationToken).ConfigureAwait(false);
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_catalog_devices;", cancellationToken).ConfigureAwait(false);
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_catalog_parts;", cancellationToken).ConfigureAwait(false);
                await ExecuteNonQueryAsync(conn, tx, "DELETE FROM local_document_templates;", cancellationToken).ConfigureAwait(false);

                // Taken once so the stored applied time is a single instant for the whole apply.
                DateTimeOffset now = DateTimeOffset.UtcNow;

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // is_ready_for_offline is written as 1 in the SQL itself, so any committed
                    // apply marks the store as ready.
                    cmd.CommandText = """
    INSERT INTO local_snapshot_meta (
        snapshot_id, station_id, tenant_id, branch_id, station_epoch,
        snapshot_version, checksum_sha256, is_ready_for_offline, generated_at_utc, applied_at_utc
    ) VALUES (
        $snapshot_id, $station_id, $tenant_id, $branch_id, $station_epoch,
        $snapshot_version, $checksum_sha256, 1, $generated_at_utc, $applied_at_utc
    );
""";
                    cmd.Parameters.AddWithValue("$snapshot_id", snapshot.SnapshotId.ToString());
                    cmd.Parameters.AddWithValue("$station_id", snapshot.StationId.ToString());
                    cmd.Parameters.AddWithValue("$tenant_id", snapshot.TenantId.ToString());
                    cmd.Parameters.AddWithValue("$branch_id", snapshot.BranchId.ToString());
                    cmd.Parameters.AddWithValue("$station_epoch", snapshot.StationEpoch);
                    cmd.Parameters.AddWithValue("$snapshot_version", snapshot.SnapshotVersion);
                    cmd.Parameters.AddWithValue("$checksum_sha256", snapshot.ChecksumSha256);
                    // The "O" round-trip format keeps the offset and full precision, which
                    // GetSnapshotMetadataAsync parses back with DateTimeOffset.Parse.
                    cmd.Parameters.AddWithValue("$generated_at_utc", snapshot.GeneratedAtUtc.ToString("O"));
                    cmd.Parameters.AddWithValue("$applied_at_utc", now.ToString("O"));
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                BranchProfileDto profile = snapshot.BranchProfile;

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = """
    INSERT INTO local_branch_profile (
        branch_id, tenant_id, branch_code, display_name, phone,
        address_line, tax_registration_number, currency_code, minor_unit_scale, timezone_id
    ) VALUES (
        $branch_id, $tenant_id, $branch_code, $display_name, $phone,
        $address_line, $tax_reg, $currency_code, $minor_unit_scale, $timezone_id
    );
""";
                    cmd.Parameters.AddWithValue("$branch_id", profile.BranchId.ToString());
                    cmd.Parameters.AddWithValue("$tenant_id", profile.TenantId.ToString());
                    cmd.Parameters.AddWithValue("$branch_code", profile.BranchCode);
                    cmd.Parameters.AddWithValue("$display_name", profile.DisplayName);
                    // Optional text fields are passed as DBNull when null so the column stores SQL
                    // NULL.
                    cmd.Parameters.AddWithValue("$phone", (object?)profile.RawPhone ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$address_line", (object?)profile.AddressLine ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$tax_reg", (object?)profile.TaxRegistrationNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$currency_code", profile.CurrencyCode);
                    cmd.Parameters.AddWithValue("$minor_unit_scale", profile.MinorUnitScale);
                    cmd.Parameters.AddWithValue("$timezone_id", profile.TimeZoneId);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // One insert per worker inside the same transaction; a duplicate user_id or
                // username violates its constraint and the whole apply is rolled back.
                foreach (SnapshotWorkerDto worker in snapshot.AuthorizedWorkers)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
    INSERT INTO local_authorized_workers (
        user_id, display_name, username, role_code, permissions_csv, station_pin_hash
    ) VALUES (
        $user_id, $display_name, $username, $role_code, $permissions_csv, $station_pin_hash
    );
""";
                    cmd.Parameters.AddWithValue("$user_id", worker.UserId.ToString());
                    cmd.Parameters.AddWithValue("$display_name", worker.DisplayName);
                    // Usernames are stored trimmed and lower-cased, so UNIQUE applies to that
                    // form: "Tech01" and " tech01 " both become "tech01" and the second insert
                    // fails.
                    cmd.Parameters.AddWithValue("$username", worker.Username.Trim().ToLowerInvariant());
                    cmd.Parameters.AddWithValue("$role_code", worker.RoleCode);
                    // Permissions become one comma-separated string, e.g. ["a","b"] is stored as
                    // "a,b" and an empty list as "".
                    cmd.Parameters.AddWithValue("$permissions_csv", string.Join(',', worker.Permissions));
                    cmd.Parameters.AddWithValue("$station_pin_hash", (object?)worker.StationPinHash ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                foreach (SnapshotDeviceModelDto device in snapshot.CatalogDevices)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
    INSERT INTO local_catalog_devices (
        model_id, brand_name, model_name, category_name
    ) VALUES (
        $model_id, $brand_name, $model_name, $category_name
    );
""";
                    cmd.Parameters.AddWithValue("$model_id", device.ModelId.ToString());
                    cmd.Parameters.AddWithValue("$brand_name", device.BrandName);
                    cmd.Parameters.AddWithValue("$model_name", device.ModelName);
                    cmd.Parameters.AddWithValue("$category_name", device.CategoryName);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                foreach (SnapshotPartDto part in snapshot.CatalogParts)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
    INSERT INTO local_catalog_parts (
        part_id, part_code, display_name, selling_price_minor, barcode, quantity_on_hand
    ) VALUES (
        $part_id, $part_code, $display_name, $selling_price, $barcode, $quantity
    );
""";
                    cmd.Parameters.AddWithValue("$part_id", part.PartId.ToString());
                    cmd.Parameters.AddWithValue("$part_code", part.PartCode);
                    cmd.Parameters.AddWithValue("$display_name", part.DisplayName);
                    cmd.Parameters.AddWithValue("$selling_price", part.SellingPriceMinor);
                    cmd.Parameters.AddWithValue("$barcode", (object?)part.Barcode ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$quantity", part.QuantityOnHand);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // template_type is the primary key, so two templates of the same type abort the
                // apply.
                foreach (SnapshotTemplateDto template in snapshot.DocumentTemplates)
                {
                    using SqliteCommand cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = """
    INSERT INTO local_document_templates (
        template_type, title_ar, content_ar
    ) VALUES (
        $template_type, $title_ar, $content_ar
    );
""";
                    cmd.Parameters.AddWithValue("$template_type", template.TemplateType);
                    cmd.Parameters.AddWithValue("$title_ar", template.TitleAr);
                    cmd.Parameters.AddWithValue("$content_ar", template.ContentAr);
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // Returns true only after the commit succeeds.
                await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Any failure inside the try, including cancellation of an awaited step, rolls
                // back so no table is left partly filled, and the exception is rethrown to the
                // caller.
                await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    public async Task<bool> IsReadyForOfflineUseAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            // After an apply the meta table holds one row, since it is cleared first; LIMIT 1
            // reads that row.
            cmd.CommandText = "SELECT is_ready_for_offline FROM local_snapshot_meta LIMIT 1;";
            object? result = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // No row gives a null scalar and so false; SQLite returns integers as Int64, which
            // Convert turns into the int compared with 1.
            return result is not null && Convert.ToInt32(result, CultureInfo.InvariantCulture) == 1;
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    public async Task<LocalSnapshotMetaRecord?> GetSnapshotMetadataAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = """
    SELECT snapshot_id, station_id, tenant_id, branch_id, station_epoch,
           snapshot_version, checksum_sha256, is_ready_for_offline, generated_at_utc, applied_at_utc
    FROM local_snapshot_meta LIMIT 1;
""";

            // The reader uses column ordinals, so the SELECT column order must match the
            // constructor arguments below.
            await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                return null;

            // The Guid columns hold Guid.ToString() output from the apply, which Guid.Parse reads
            // back.
            return new LocalSnapshotMetaRecord(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                Guid.Parse(reader.GetString(2)),
                Guid.Parse(reader.GetString(3)),
                reader.GetString(4),
                reader.GetInt64(5),
                reader.GetString(6),
                reader.GetInt32(7) == 1,
                DateTimeOffset.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture));
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    public async Task<LocalWorkerRecord?> FindWorkerByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only input returns null without waiting on the gate.
        if (string.IsNullOrWhiteSpace(username)) return null;
        // Same trim and lower-case as the insert, so " TECH01 " finds the row stored as "tech01".
        string normalized = username.Trim().ToLowerInvariant();

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = """
    SELECT user_id, display_name, username, role_code, permissions_csv, station_pin_hash
    FROM local_authorized_workers
    WHERE username = $username LIMIT 1;
""";
            cmd.Parameters.AddWithValue("$username", normalized);

            await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                return null;

            // Reverses the join from the apply and also drops blank entries, so a stored "" yields
            // an empty array and "a, b" yields ["a","b"].
            string[] permissions = reader.GetString(4).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            return new LocalWorkerRecord(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                permissions,
                reader.IsDBNull(5) ? null : reader.GetString(5));
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    public async Task<IReadOnlyList<LocalWorkerRecord>> ListAuthorizedWorkersAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            // Sorted by display name with SQLite's default binary collation; an empty table gives
            // an empty list.
            cmd.CommandText = """
    SELECT user_id, display_name, username, role_code, permissions_csv, station_pin_hash
    FROM local_authorized_workers
    ORDER BY display_name;
""";

            await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            List<LocalWorkerRecord> workers = [];
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string[] permissions = reader.GetString(4).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                workers.Add(new LocalWorkerRecord(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    permissions,
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
            }

            return workers;
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    /// <summary>
    /// Runs one transaction-bound statement whose result is not needed, such as the table clears in
    /// ApplySnapshotAsync.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(SqliteConnection conn, SqliteTransaction tx, string sql, CancellationToken ct)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Callers must already hold _gate, since this reads and replaces _activeConnection without
    /// locking.
    /// </summary>
    private SqliteConnection EnsureOpenConnection()
    {
        // Every method that reaches the database throws ObjectDisposedException after Dispose.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_activeConnection is not null && _activeConnection.State == ConnectionState.Open)
            return _activeConnection;

        // A connection that exists but is closed or broken is disposed before a fresh one is
        // opened.
        _activeConnection?.Dispose();

        // ReadWriteCreate creates the file if it is missing, and with pooling off every open is a
        // new native connection that must be keyed again below.
        SqliteConnectionStringBuilder sb = new()
        {
            DataSource = _databaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        SqliteConnection conn = new(sb.ToString());
        conn.Open();
        try
        {
            string hexKey = Convert.ToHexString(_sqlCipherKey);
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA key = \"x'" + hexKey + "'\"; PRAGMA cipher_compatibility = 4;";
                cmd.ExecuteNonQuery();
            }

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Runs after the key because switching the journal mode reads the encrypted
                // database.
                cmd.CommandText = "PRAGMA journal_mode = WAL;";
                cmd.ExecuteNonQuery();
            }

            _activeConnection = conn;
            return conn;
        }
        catch
        {
            conn.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The device models of the applied snapshot, ordered by category, brand and model.
    /// </summary>
    public async Task<IReadOnlyList<SnapshotDeviceModelDto>> ListCatalogDevicesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SqliteConnection conn = EnsureOpenConnection();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = """
    SELECT model_id, brand_name, model_name, category_name
    FROM local_catalog_devices
    ORDER BY category_name, brand_name, model_name;
""";

            await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            List<SnapshotDeviceModelDto> devices = [];
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ordinals follow the SELECT list, matching the order of the constructor
                // parameters.
                devices.Add(new SnapshotDeviceModelDto(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3)));
            }

            return devices;
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    /// <summary>
    /// Takes the gate with a blocking wait, so it waits until any in-flight operation has released
    /// it.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once, before touching the already disposed semaphore.
        if (_disposed) return;
        _gate.Wait();
        try
        {
            _activeConnection?.Dispose();
            _activeConnection = null;
            // Overwrites the stored key bytes so they no longer stay in memory after disposal.
            ZeroMemory(_sqlCipherKey);
            _disposed = true;
        }
        finally
        {
            _gate.Release();
            // Once disposed, the semaphore makes any later WaitAsync from this store throw
            // ObjectDisposedException.
            _gate.Dispose();
        }
    }
}
