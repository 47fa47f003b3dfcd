/*
 * The connection string for the SQLite database at a given path.
 */
using Microsoft.Data.Sqlite;

namespace dorlerex.Shared.Infrastructure;

/// <summary>Builds the SQLite connection string.</summary>
public static class DatabaseConnectionString
{
    public static string For(string databasePath)
    {
        return new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }
}
