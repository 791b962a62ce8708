using Microsoft.Data.Sqlite;

namespace Dratelin.Desktop.Runtime.Storage;

/// <summary>
/// Opens the encrypted database of one of the station's newer stores (operations, trusted time,
/// lease) the way the older stores open theirs: raw key first, then the store's own pragmas, then
/// a read that makes a wrong key fail here instead of at the first query.
/// </summary>
internal static class EncryptedSqliteConnection
{
    /// <summary>
    /// Batteries_V2.Init registers the bundled native SQLite provider once per process, before the
    /// first connection opens.
    /// </summary>
    static EncryptedSqliteConnection()
    {
        SQLitePCL.Batteries_V2.Init();
    }

    public static SqliteConnection Open(string databaseFilePath, byte[] sqlCipherKey, string pragmas)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databaseFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        try
        {
            using (var keyCmd = connection.CreateCommand())
            {
                // The raw-key form must be the first statement on the connection, before any page
                // is read.
                keyCmd.CommandText = $"PRAGMA key = \"x'{Convert.ToHexString(sqlCipherKey)}'\";";
                keyCmd.ExecuteNonQuery();
            }

            using (var pragmaCmd = connection.CreateCommand())
            {
                pragmaCmd.CommandText = pragmas;
                pragmaCmd.ExecuteNonQuery();
            }

            using (var verifyCmd = connection.CreateCommand())
            {
                // SQLCipher accepts a wrong key silently; this read makes it fail here instead.
                verifyCmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                verifyCmd.ExecuteScalar();
            }

            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}
