/*
 * Copies the database aside before a migration and puts the copy back after a failed one. Pooled
 * connections keep the file open after their context is disposed, so both first clear the pools.
 * The copy goes through SQLite's backup, which includes what still sits in the write-ahead log; the
 * restore removes the log files, so nothing of the failed migration is replayed onto the copy.
 */
using Microsoft.Data.Sqlite;

namespace dorlerex.Shared.Infrastructure;

/// <summary>A copy of the database file taken before migrating.</summary>
public static class DatabaseSnapshot
{
    /// <summary>Copies the database next to it and returns the copy's path.</summary>
    public static string Take(string databasePath)
    {
        string snapshotPath = databasePath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";

        SqliteConnection.ClearAllPools();
        using (var source = new SqliteConnection(Unpooled(databasePath)))
        using (var copy = new SqliteConnection(Unpooled(snapshotPath)))
        {
            source.Open();
            source.BackupDatabase(copy);
        }

        return snapshotPath;
    }

    /// <summary>Puts the copy back in the database file's place.</summary>
    public static void Restore(string snapshotPath, string databasePath)
    {
        SqliteConnection.ClearAllPools();
        File.Delete(databasePath + "-wal");
        File.Delete(databasePath + "-shm");
        File.Copy(snapshotPath, databasePath, overwrite: true);
    }

    private static string Unpooled(string path)
    {
        return new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
    }
}
