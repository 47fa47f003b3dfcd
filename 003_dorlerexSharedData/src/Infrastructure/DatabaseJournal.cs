/*
 * Puts the database file, created if absent, into write-ahead-log mode. SQLite remembers the mode
 * in the file, so later connections keep it.
 */
using Microsoft.Data.Sqlite;

namespace dorlerex.Shared.Infrastructure;

/// <summary>The database's journal mode.</summary>
public static class DatabaseJournal
{
    /// <summary>Asks for WAL mode and returns the mode the database is in afterwards.</summary>
    public static string EnsureWriteAheadLog(string databasePath)
    {
        using var connection = new SqliteConnection(DatabaseConnectionString.For(databasePath));
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;";
        return Convert.ToString(command.ExecuteScalar()) ?? string.Empty;
    }
}
