/*
 * Brings the SQLite mail database up to date when the program starts. Run checks the journal mode
 * first, then reads the pending migrations through a short-lived context; with none pending, it
 * logs and returns without copying anything. With migrations pending, it calls the cache resets
 * and then copies the file aside. If migrating fails, it puts the copy back and throws
 * DatabaseMigrationFailedException, whose Restored flag tells callers whether the file is back as
 * before or must be restored by hand from SnapshotPath.
 */
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Common.Data;

/// <summary>
/// Brings the database up to date when the program starts, without losing anything if that fails.
///
/// Before pending migrations run, the database is copied aside; when migrating fails, the copy is put
/// back in the file's place. Without pending migrations nothing is copied or changed.
/// </summary>
public sealed class DatabaseMigrator
{
  /// <summary>
  /// Each step creates and disposes its own context from this factory.
  /// </summary>
  private readonly IDbContextFactory<MailDbContext> m_dbFactory;
  private readonly IRawMessageStore m_rawStore;
  private readonly ILogger<DatabaseMigrator> m_logger;

  public DatabaseMigrator(IDbContextFactory<MailDbContext> dbFactory, IRawMessageStore rawStore, ILogger<DatabaseMigrator> logger)
  {
    m_dbFactory = dbFactory;
    m_rawStore = rawStore;
    m_logger = logger;
  }

  /// <summary>Migrates the database, or puts it back as it was if that is not possible.</summary>
  public void Run()
  {
    // Any mode other than WAL only leads to a warning; the migration still goes ahead.
    string journalMode = DatabaseJournal.EnsureWriteAheadLog(AppPaths.DatabasePath);

    if (!string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase))
    {
      m_logger.LogWarning("The database is in {Journal} mode, not WAL", journalMode);
    }

    // This context is disposed before the snapshot is taken, so it does not hold the file open
    // during the copy.
    List<string> pending = ReadPending();

    if (pending.Count == 0)
    {
      m_logger.LogInformation("Database ready at {DatabasePath}", AppPaths.DatabasePath);
      return;
    }

    m_logger.LogInformation("Applying {Count} migration(s): {Migrations}", pending.Count, string.Join(", ", pending));

    // Runs before the snapshot, so a later restore does not undo what this call did outside the
    // database file.
    MailCacheResets.BeforeMigrations(pending, m_rawStore, m_logger);

    string snapshot = DatabaseSnapshot.Take(AppPaths.DatabasePath);
    m_logger.LogInformation("Database copied to {Snapshot} before migrating", snapshot);

    // Migrate runs in its own using block, so the context is disposed before any restore touches
    // the file.
    try
    {
      using MailDbContext db = m_dbFactory.CreateDbContext();
      db.Database.Migrate();
    }
    catch (Exception failure)
    {
      m_logger.LogCritical(failure, "Migration failed; restoring the database from {Snapshot}", snapshot);

      // A failed restore has its own catch, so its exception is not lost behind the original
      // migration failure.
      try
      {
        DatabaseSnapshot.Restore(snapshot, AppPaths.DatabasePath);
        m_logger.LogInformation("Database restored; it is as it was before the migration");
      }
      catch (Exception restoreFailure)
      {
        m_logger.LogCritical(restoreFailure, "Restoring the database failed. The copy taken beforehand is at {Snapshot}", snapshot);
        // Carries the restore failure as the inner exception; the migration failure itself appears
        // only in the log line above.
        throw new DatabaseMigrationFailedException(snapshot, restored: false, restoreFailure);
      }

      // Reached only after a successful restore, and carries the migration failure.
      throw new DatabaseMigrationFailedException(snapshot, restored: true, failure);
    }

    m_logger.LogInformation("Database ready at {DatabasePath}", AppPaths.DatabasePath);
  }

  /// <summary>The migrations the database does not have yet.</summary>
  private List<string> ReadPending()
  {
    using MailDbContext db = m_dbFactory.CreateDbContext();
    return db.Database.GetPendingMigrations().ToList();
  }
}

/// <summary>
/// Thrown when the database could not be brought up to date.
///
/// <see cref="Restored"/> tells whether the file is back as it was before, or whether it has to be put
/// back by hand from <see cref="SnapshotPath"/>.
/// </summary>
public sealed class DatabaseMigrationFailedException : Exception
{
  /// <summary>The copy taken before migrating.</summary>
  public string SnapshotPath { get; }

  /// <summary>Whether the file is back as it was, not partway migrated.</summary>
  public bool Restored { get; }

  /// <summary>
  /// The German message tells the user whether the database was reset and where the copy lies.
  /// </summary>
  public DatabaseMigrationFailedException(string snapshotPath, bool restored, Exception inner)
    : base(restored
      ? $"Die Datenbank konnte nicht aktualisiert werden und wurde auf den Stand vor der Aktualisierung zurückgesetzt. Eine Sicherung liegt unter {snapshotPath}."
      : $"Die Datenbank konnte nicht aktualisiert werden, und das Zurücksetzen ist ebenfalls fehlgeschlagen. Die Sicherung von vorher liegt unter {snapshotPath}.", inner)
  {
    SnapshotPath = snapshotPath;
    Restored = restored;
  }
}
