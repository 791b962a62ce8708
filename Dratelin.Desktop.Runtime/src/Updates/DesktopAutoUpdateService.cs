using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Dratelin.Desktop.Runtime.Updates;

/// <summary>
/// Readies a downloaded update before it is applied, so a tampered package never runs and the
/// station database can be restored if the new version fails.
/// </summary>
public static class DesktopAutoUpdateService
{
    /// <summary>
    /// Verifies the package's SHA-256 against the expected hex value (any letter case), then folds
    /// the station database's WAL into the main file and copies it to "station.db.pre-update.bak"
    /// beside it. A mismatch throws before the database is touched, so the host logs it and
    /// nothing else happens.
    /// </summary>
    public static void PrepareUpdatePackage(string packageFilePath, string expectedSha256, string stationDatabasePath, ReadOnlySpan<byte> stationDbKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationDatabasePath);

        string actualSha256;
        using (FileStream package = File.OpenRead(packageFilePath))
        {
            actualSha256 = Convert.ToHexString(SHA256.HashData(package));
        }

        if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Update package SHA-256 does not match the expected value.");
        }

        SQLitePCL.Batteries_V2.Init();
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = stationDatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };

        using (SqliteConnection connection = new(builder.ToString()))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            // Same key form as EncryptedLocalStationStore; the checkpoint moves every committed
            // page out of the -wal file, so the main file alone is a complete copy.
            command.CommandText = $"PRAGMA key = \"x'{Convert.ToHexString(stationDbKey)}'\"; PRAGMA cipher_compatibility = 4; PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }

        File.Copy(stationDatabasePath, stationDatabasePath + ".pre-update.bak", overwrite: true);
    }
}
