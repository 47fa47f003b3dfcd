/*
 * Keeps the SQLite full-text search objects for stored mail in place. Ensure compares the object
 * names MailSearchSchema lists against sqlite_master and recreates all of them when any is absent,
 * Rebuild recreates them unconditionally, and IsIntact runs the full-text integrity check. Each
 * public method opens its own context from the factory and disposes it on return.
 */
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Search;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace dorlerex.Core.Features.Mail.Search;

/// <summary>
/// Keeps the mail search index in place
/// </summary>
/// <param name="dbFactory">Allows to retrieve the database context</param>
/// <param name="logger">The logger for this instance</param>
public sealed class MailSearchIndex(IDbContextFactory<MailDbContext> dbFactory, ILogger<MailSearchIndex> logger)
{
    private readonly IDbContextFactory<MailDbContext> m_dbFactory = dbFactory;

    private readonly ILogger<MailSearchIndex> m_logger = logger;

    /// <summary>
    /// Creates the index if it is not in place, restores it if it is incomplete
    /// </summary>
    public void Ensure()
    {
        using MailDbContext db = m_dbFactory.CreateDbContext();

        List<string> missing = Missing(db);

        if (missing.Count == 0)
        {
            m_logger.LogInformation("Mail search index is in place");

            return;
        }

        m_logger.LogWarning("Mail search index is incomplete, missing {Missing}; recreating it",
            string.Join(", ", missing));

        // All objects are dropped and recreated even when only one is missing, so a partial set is
        // always replaced whole.
        Recreate(db);
    }

    /// <summary>
    /// Recreates the index unconditionally, regardless of whether it is in place
    /// </summary>
    public void Rebuild()
    {
        using MailDbContext db = m_dbFactory.CreateDbContext();

        Recreate(db);
    }

    /// <summary>
    /// Whether the index and the content mirrored into it still match
    /// </summary>
    public bool IsIntact()
    {
        using MailDbContext db = m_dbFactory.CreateDbContext();

        try
        {
            // Writing the special value integrity-check into the column named after the table runs
            // SQLite's full-text consistency check instead of storing a row. Any SqliteException
            // here counts as not intact.
            db.Database.ExecuteSqlRaw("INSERT INTO MailSearch(MailSearch) VALUES('integrity-check')");

            return true;
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            m_logger.LogError(ex, "The mail search index and its content have drifted apart");

            return false;
        }
    }

    /// <summary>
    /// The index objects that are not in place in the mail database
    /// </summary>
    private static List<string> Missing(MailDbContext db)
    {
        // The column is aliased Value because SqlQueryRaw for a scalar type reads the column of
        // that name.
        List<string> created = db.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master")
            .ToList();

        // Except keeps the schema names absent from the database, compared case-sensitively and
        // without duplicates; an empty list means everything exists.
        return MailSearchSchema.ObjectNames.Except(created).ToList();
    }

    /// <summary>
    /// Drops and recreates the index, then has it indexed from the stored mail
    /// </summary>
    private void Recreate(MailDbContext db)
    {
        // If a statement throws, the transaction is disposed uncommitted and rolls back, leaving
        // the previous objects untouched.
        using var tx = db.Database.BeginTransaction();

        // Dropping first keeps the create statements from meeting objects that already exist.
        foreach (string sql in MailSearchSchema.DropStatements)
            db.Database.ExecuteSqlRaw(sql);

        foreach (string sql in MailSearchSchema.CreateStatements)
            db.Database.ExecuteSqlRaw(sql);

        // The rebuild command refills the index from the content it mirrors and needs the table
        // created just before.
        db.Database.ExecuteSqlRaw("INSERT INTO MailSearch(MailSearch) VALUES('rebuild')");

        tx.Commit();

        m_logger.LogInformation("Mail search index rebuilt from the stored mail");
    }
}
