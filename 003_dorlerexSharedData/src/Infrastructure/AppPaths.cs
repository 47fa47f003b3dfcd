/*
 * Where the program keeps its files: one data folder per user, under the local application data
 * folder unless DORLEREX_DATA_DIR names another, with the database, the raw messages and the logs
 * inside it. Read on every access, so the folder exists whenever a path to it is handed out.
 */
namespace dorlerex.Shared.Infrastructure;

/// <summary>The program's folders and files.</summary>
public static class AppPaths
{
    /// <summary>The data folder; created if missing.</summary>
    public static string DataDirectory
    {
        get
        {
            string? chosen = Environment.GetEnvironmentVariable("DORLEREX_DATA_DIR");
            string directory = string.IsNullOrEmpty(chosen)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorlerex")
                : chosen;
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>The SQLite mail database.</summary>
    public static string DatabasePath => Path.Combine(DataDirectory, "dorlerex.db");

    /// <summary>The raw message store, a folder of its own, as clearing it deletes everything in it.</summary>
    public static string MessagesDirectory => Path.Combine(DataDirectory, "messages");

    /// <summary>The log folder; created if missing.</summary>
    public static string LogsDirectory => Directory.CreateDirectory(Path.Combine(DataDirectory, "logs")).FullName;

    /// <summary>The rolling log file; the logger puts the date before the extension.</summary>
    public static string LogFilePath => Path.Combine(LogsDirectory, "dorlerex-.log");
}
