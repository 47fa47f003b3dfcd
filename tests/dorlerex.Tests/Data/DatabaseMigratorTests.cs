/*
 * Start-up migration of a new data folder: every table of the model is created, and a database
 * that is up to date is left alone, with no copy taken.
 */
namespace dorlerex.Tests.Data;

using dorlerex.Core.Common.Data;
using dorlerex.Core.Features.Mail.Services;
using dorlerex.Shared.Data;
using dorlerex.Shared.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

public class DatabaseMigratorTests
{
    [Fact]
    public void Run_CreatesEveryTable_AndASecondRunAppliesNothing()
    {
        string folder = Path.Combine(Path.GetTempPath(), "dorlerex-tests-" + Guid.NewGuid().ToString("N"));
        string? before = Environment.GetEnvironmentVariable("DORLEREX_DATA_DIR");
        Environment.SetEnvironmentVariable("DORLEREX_DATA_DIR", folder);
        try
        {
            IDbContextFactory<MailDbContext> factory = new ServiceCollection()
                .AddDbContextFactory<MailDbContext>(options => options.UseSqlite(DatabaseConnectionString.For(AppPaths.DatabasePath)))
                .BuildServiceProvider()
                .GetRequiredService<IDbContextFactory<MailDbContext>>();
            var migrator = new DatabaseMigrator(factory, new RawMessageStore(NullLogger<RawMessageStore>.Instance),
                NullLogger<DatabaseMigrator>.Instance);

            migrator.Run();

            using (MailDbContext db = factory.CreateDbContext())
            {
                List<string> tables = db.Database
                    .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
                    .ToList();
                List<string> modelTables = db.Model.GetEntityTypes().Select(type => type.GetTableName()!).ToList();
                Assert.NotEmpty(modelTables);
                Assert.Empty(modelTables.Except(tables));
                Assert.Contains("MailSearch", tables);
                Assert.Empty(db.Database.GetPendingMigrations());
            }

            // The first run copied the new file aside before migrating; a second run has nothing to
            // apply and so takes no copy.
            string[] copies = Directory.GetFiles(folder, "*.bak");
            Assert.Single(copies);
            File.Delete(copies[0]);

            migrator.Run();

            Assert.Empty(Directory.GetFiles(folder, "*.bak"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORLEREX_DATA_DIR", before);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }
}
