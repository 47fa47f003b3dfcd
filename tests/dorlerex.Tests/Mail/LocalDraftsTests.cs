/*
 * The rule the compose jobs rest on: a draft held on this machine reads back with its fields, its
 * server copy and its files, and releasing it lets go of the file copies it does not hold. Runs the
 * real store over a SQLite database in memory and a folder of its own.
 */
namespace dorlerex.Tests.Mail;

using dorlerex.Core.Features.Mail;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using MailKit;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

public sealed class LocalDraftsTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while a connection to it stays open, so this one
    /// connection is opened in the constructor, shared by every context and closed in Dispose.
    /// </summary>
    private readonly SqliteConnection m_connection = new("Data Source=:memory:");
    /// <summary>
    /// A fresh temporary folder per test instance, so draft files never mix between tests; Dispose
    /// deletes it with everything below it.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory("dorlerex-drafts-").FullName;
    private readonly LocalDrafts m_drafts;
    private readonly int m_accountId;

    public LocalDraftsTests()
    {
        m_connection.Open();
        var factory = new Factory(new DbContextOptionsBuilder<MailDbContext>().UseSqlite(m_connection).Options);
        using (var db = factory.CreateDbContext())
        {
            // The schema is created once on the shared connection; later contexts from the factory
            // see the same tables.
            db.Database.EnsureCreated();
            var account = new MailAccountEntity { DisplayName = "Alice", EmailHint = "alice@example.test" };
            db.MailAccounts.Add(account);
            db.SaveChanges();
            // The Id is only known after SaveChanges, and the drafts below are held under it.
            m_accountId = account.Id;
        }

        m_drafts = new LocalDrafts(factory, TimeProvider.System, m_folder);
    }

    public void Dispose()
    {
        m_connection.Dispose();
        Directory.Delete(m_folder, recursive: true);
    }

    [Fact]
    public async Task Hold_ReadsBackWithItsFiles_AndReleaseDropsOnlyWhatItDoesNotHold()
    {
        var draftId = Guid.NewGuid();
        var changed = new List<Guid>();
        // Every raise is recorded: the two holds and the server copy are expected to raise it
        // three times in all.
        m_drafts.Changed += changed.Add;

        var folder = m_drafts.CreateFileFolder(draftId);
        var plan = Path.Combine(folder, "plan.txt");
        var stray = Path.Combine(folder, "removed.txt");
        await File.WriteAllTextAsync(plan, "Der Plan");
        // Only plan.txt goes into the fields below, so removed.txt sits in the draft's folder
        // without being held.
        await File.WriteAllTextAsync(stray, "weg");
        var fields = LocalDraftFields.Of(
            new MailDraft { To = "bob@example.test", Subject = "Planung" },
            m_drafts.ToLocalFiles(draftId, [new ComposeFile(plan, "plan.txt", "text/plain")]));

        // Each hold of the same draft is expected to return the next revision: 1, then 2.
        Assert.Equal(1, await m_drafts.HoldAsync(draftId, m_accountId, fields));
        Assert.Equal(2, await m_drafts.HoldAsync(draftId, m_accountId, fields));
        var copy = new SavedDraft(m_accountId, new UniqueId(7, 42), "<draft@example.test>");
        // The server copy is recorded for revision 1 while the draft is held at revision 2, which
        // is why it is expected to read as ahead.
        await m_drafts.RecordServerCopyAsync(draftId, copy, 1);

        var held = await m_drafts.GetAsync(draftId);
        Assert.NotNull(held);
        Assert.Equal(("bob@example.test", "Planung", 2), (held.Fields.To, held.Fields.Subject, held.Revision));
        Assert.Equal(copy, held.ServerCopy);
        Assert.True(held.IsAhead);
        Assert.Equal([draftId], (await m_drafts.AheadAsync()).Select(draft => draft.Id));
        Assert.Equal(draftId, (await m_drafts.CarryingAsync(m_accountId, "<draft@example.test>"))?.Id);
        var file = Assert.Single(m_drafts.FilesOf(held));
        Assert.Equal(("plan.txt", "Der Plan"), (file.Name, await File.ReadAllTextAsync(file.Path)));
        Assert.Equal([draftId, draftId, draftId], changed);

        // Releasing is expected to remove removed.txt, which the fields never listed, while
        // plan.txt stays.
        await m_drafts.ReleaseAsync(draftId);

        Assert.True(File.Exists(plan));
        Assert.False(File.Exists(stray));
    }

    private sealed class Factory(DbContextOptions<MailDbContext> options) : IDbContextFactory<MailDbContext>
    {
        public MailDbContext CreateDbContext() => new(options);
    }
}
